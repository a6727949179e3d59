using System;

namespace Obrotro.MetaInstaller.Vda
{
    internal static class Program
    {
        /// <summary>
        /// Starts the VDA setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (VdaMetaInstallerApplication application = new VdaMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
