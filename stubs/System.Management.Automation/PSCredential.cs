// Stand-in for System.Management.Automation.PSCredential from Windows PowerShell 5.1: a user
// name and a SecureString password, as src/TelemetryHelper.cs passes to the Call Home cmdlets.
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Management.Automation
{
    /// <summary>A user name with its password.</summary>
    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentException("A user name is needed.", nameof(userName));
            }
            UserName = userName;
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }

        public string UserName { get; }

        public SecureString Password { get; }

        /// <summary>The password as plain text, for the stand-in's own checks.</summary>
        internal string PlainPassword()
        {
            IntPtr bstr = Marshal.SecureStringToBSTR(Password);
            try
            {
                return Marshal.PtrToStringBSTR(bstr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(bstr);
            }
        }
    }
}
