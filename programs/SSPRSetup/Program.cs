using System;

namespace Obrotro.MetaInstaller.SSPRComponents
{
    internal static class Program
    {
        /// <summary>
        /// Starts the SSPR setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (SSPRMetaInstallerApplication application = new SSPRMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
