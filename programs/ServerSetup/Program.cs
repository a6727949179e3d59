using System;

namespace Obrotro.MetaInstaller.Server
{
    internal static class Program
    {
        /// <summary>
        /// Starts the server setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (ServerMetaInstallerApplication application = new ServerMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
