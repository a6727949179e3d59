using System;

namespace Obrotro.MetaInstaller.PrintServer
{
    internal static class Program
    {
        /// <summary>
        /// Starts the PrintServer setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (PrintServerMetaInstallerApplication application = new PrintServerMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
