using System;

namespace Obrotro.MetaInstaller.RemotePC
{
    internal static class Program
    {
        /// <summary>
        /// Starts the RemotePC setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (RemotePCMetaInstallerApplication application = new RemotePCMetaInstallerApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
