/*
 * Defines the management console group, which holds one component, does not override TcpPorts and
 * starts unselected. Its install check has three outcomes: machines that are not 64-bit are
 * refused, server OSes are filtered by version and then by the base check, and workstation OSes
 * rely on CoreUtilities.SupportedWorkstationOS alone.
 */
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class ManagementConsoleComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "DESKTOPSTUDIO";

        public override string CommandLineName { get { return CommandLineString; } }

        public ManagementConsoleComponentGroup(InstallationManager manager) : 
            base(Resources.ComponentGroupMgtConsole, Resources.ComponentGroupMgtConsoleHotkey,
            Resources.ComponentGroupMgtConsoleDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent<ManagementConsoleComponent>());
        }

        public override bool CanInstallOnThisMachine()
        {
            if (InstallationEnvironment.IsX64())
            {
                if (InstallationEnvironment.IsServerOS)
                {
                    // Only three server versions are refused here, so Windows10MS and Windows11MS
                    // on a server OS pass through to the base check.
                    if ((InstallationEnvironment.OSVersion == OS.WindowsServer2008R2) ||
                        (InstallationEnvironment.OSVersion == OS.WindowsServer2012) ||
                        (InstallationEnvironment.OSVersion == OS.WindowsServer2012R2))
                    {
                        return false;
                    }
                    return base.CanInstallOnThisMachine();
                }
                else
                {
                    // The base check is not consulted on workstation OSes; this flag alone
                    // decides.
                    return CoreUtilities.SupportedWorkstationOS;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false on every machine, so the group starts unselected and must be picked
        /// explicitly.
        /// </summary>
        public override bool IsSelectedByDefault
        {
            get
            {
                return false;
            }
        }
    }
}
