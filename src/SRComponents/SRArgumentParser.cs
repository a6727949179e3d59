using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Obrotro.MetaInstaller.SRComponents
{
    /// <summary>
    /// The session recording setup program's command line, with its own switch, SQL_PASSWORD.
    /// </summary>
    public class SRArgumentParser : SetupArgumentParser
    {
        private const string SqlPassword = "SQL_PASSWORD";

        public SRArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
            : base(args, availableGroups)
        {
            OptionThrows.Add(SqlPassword, false);
            AddSwitchHelp("/" + SqlPassword, "password", "The password of the SQL login that the session recording server uses.");
        }

        /// <summary>
        /// The password is kept only in the form CoreUtilities.Decrypt reads: Base64 of the bytes
        /// that DPAPI protects for this machine.
        /// </summary>
        protected override void ParseProductArgument(string arg)
        {
            if (arg == SqlPassword)
            {
                byte[] password = Encoding.UTF8.GetBytes(GetNextArgumentAsString(false));
                InstallationEnvironment.UserPrefs.SRSQLPassword = Convert.ToBase64String(
                    ProtectedData.Protect(password, null, DataProtectionScope.LocalMachine));
            }
            else
            {
                base.ParseProductArgument(arg);
            }
        }
    }
}
