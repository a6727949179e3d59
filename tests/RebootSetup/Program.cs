using System;
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.Server;
using Obrotro.MetaInstaller.TestComponents.ComponentGroups;

namespace Obrotro.MetaInstaller.Tests.RebootSetup
{
    /// <summary>
    /// The server setup program with the test group REBOOT (RebootGroup: its component records an
    /// immediate reboot the first time it is installed), for the reboot-and-resume tests.
    /// </summary>
    public class RebootSetupApplication : ServerMetaInstallerApplication
    {
        public RebootSetupApplication(string[] args)
            : base(args)
        {
        }

        protected override Collection<string> DefaultInstallationComponentGroups
        {
            get
            {
                Collection<string> groups = base.DefaultInstallationComponentGroups;
                groups.Add(typeof(RebootGroup).AssemblyQualifiedName);
                return groups;
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Starts the test setup program; the exit code is the numeric InstallResult.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            using (RebootSetupApplication application = new RebootSetupApplication(args))
            {
                return application.Main(args);
            }
        }
    }
}
