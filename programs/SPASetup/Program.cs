using System;

namespace Obrotro.MetaInstaller.SPA
{
    internal static class Program
    {
        /// <summary>
        /// Starts the SPA setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (SPAMetaInstallerApplication application = new SPAMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
