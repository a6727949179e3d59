/*
 * Exception for a failed component install that adds a failure reason, an article link and a log
 * path to the MetaInstallerException fields. Its ToString reports only the reason and the log
 * path.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obrotro.MetaInstaller.Exceptions
{
    [Serializable]
    public class ComponentInstallException : MetaInstallerException
    {
        public ComponentInstallException() { }
        protected ComponentInstallException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public ComponentInstallException(string message, string originator, string parameters,
            int errorCode, string descriptor) : base(message, originator, parameters, errorCode, descriptor) { }

        public string ComponentFailureReason { get; set; }
        public string ComponentFailureArticleLink { get; set; }
        public string ComponentLog { get; set; }

        /// <summary>
        /// Builds the reason followed by " Log Path: " and the log path. C# string concatenation
        /// treats null as empty, so an exception with neither value set yields just " Log Path: ".
        /// </summary>
        public override string ToString()
        {
            return ComponentFailureReason + " Log Path: " + ComponentLog;
        }

        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
