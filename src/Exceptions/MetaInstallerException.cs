/*
 * Base installer exception that carries a Fatal flag plus an originator, a parameter string, an
 * error code and a descriptor. Most message constructors chain into the five-argument constructor,
 * which marks the exception fatal and fills those fields. The (message, bool) constructor is the
 * only public one that lets the caller choose Fatal, and the parameterless one leaves it false.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obrotro.MetaInstaller.Exceptions
{
    [Serializable]
    public class MetaInstallerException : Exception
    {
        public MetaInstallerException(string message, bool fatal) : base(message)
        {
            Fatal = fatal;
        }

        public MetaInstallerException()
        {}

        protected MetaInstallerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            Fatal = true;
        }

        public MetaInstallerException(string message, Exception innerException) : base(message, innerException)
        {
            Fatal = true;
        }

        public MetaInstallerException(string message)
            : this(message, null, null, 0, string.Empty)
        {
        }

        public MetaInstallerException(string message, string originator, string parameters, int errorCode)
            : this(message, originator, parameters, errorCode, string.Empty)
        {
        }

        public MetaInstallerException(string message, string descriptor)
            : this(message, null, null, 0, descriptor)
        {
        }

        /// <summary>
        /// Uses the component's runtime type name as Originator. A null component throws
        /// NullReferenceException before any base constructor runs.
        /// </summary>
        public MetaInstallerException(string message, IInstallableComponent component, string descriptor)
            : this(message, component.GetType().Name, null, 0, descriptor)
        {
        }

        /// <summary>
        /// Chains through (message, true), so the base Exception sets Message. Callers coming
        /// through the shorter overloads get ErrorCode 0 and a null or empty Descriptor.
        /// </summary>
        public MetaInstallerException(string message,
                                      string originator, string parameters, int errorCode, string descriptor)
            : this(message, true)
        {
            Fatal = true;
            Originator = originator;
            Parameters = parameters;
            ErrorCode = errorCode;
            Descriptor = descriptor;
        }

        public bool Fatal { get; set; }

        public string Originator { get; set; }

        public string Parameters { get; set; }

        public int ErrorCode { get; set; }

        public string Descriptor { get; set; }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Nested error codes: Success is 0 and each failure code is negative.
        /// </summary>
        public enum MetainstallerErrorCode
        {
            Success = 0,
            LicenseServerConfigToolNotFound = -1002,
            LicenseServerConfigToolFailed = -1003,
            LicenseServerPortInUse = -1004,
        }
    }
}
