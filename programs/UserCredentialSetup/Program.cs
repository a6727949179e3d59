using System;

namespace Obrotro.MetaInstaller.UserCredential
{
    internal static class Program
    {
        /// <summary>
        /// Starts the UserCredential setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (UserCredentialMetaInstallerApplication application = new UserCredentialMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
