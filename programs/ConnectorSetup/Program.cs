using System;

namespace Obrotro.MetaInstaller.ConnectorComponents
{
    internal static class Program
    {
        /// <summary>
        /// Starts the Connector setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (ConnectorMetaInstallerApplication application = new ConnectorMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
