using System;

namespace Obrotro.MetaInstaller.SRComponents
{
    internal static class Program
    {
        /// <summary>
        /// Starts the SR setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (SRMetaInstallerApplication application = new SRMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
