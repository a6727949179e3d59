/*
 * Defines the DMC group, with its command-line name, ports 80 and 443 and Server Core eligibility.
 * The group holds one component. Its install check refuses five listed OS values on a server OS
 * and otherwise defers to the base check.
 */
using System.Collections.Generic;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;


namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class DmcComponentGroup : InstallableComponentGroup
    {
        /// <summary>
        /// A public constant, so other code can match this command-line name without an instance;
        /// CommandLineName returns it.
        /// </summary>
        public const string CommandLineString = "DESKTOPDIRECTOR";

        public override string CommandLineName { get { return CommandLineString; } }

        private readonly List<string> tcpPorts = new List<string> { "80", "443" };
        public override IList<string> TcpPorts
        {
            get { return tcpPorts; }
        }

        protected override bool CanBeInstalledOnServerCore { get { return true; } }

        public DmcComponentGroup(InstallationManager manager) : 
            base(Resources.ComponentGroupDMC, Resources.ComponentGroupDMCHotkey,
            Resources.ComponentGroupDMCDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent<DMCComponent>());
        }

        public override bool CanInstallOnThisMachine()
        {
            // When IsServerOS is false the version list is skipped and only the base check
            // decides; on a server OS, any value not in the list also falls through to the base
            // check.
            if (InstallationEnvironment.IsServerOS)
            {
                if ((InstallationEnvironment.OSVersion == OS.WindowsServer2008R2) ||
                    (InstallationEnvironment.OSVersion == OS.WindowsServer2012) ||
                    (InstallationEnvironment.OSVersion == OS.WindowsServer2012R2) ||
                    (InstallationEnvironment.OSVersion == OS.Windows10MS) ||
                    (InstallationEnvironment.OSVersion == OS.Windows11MS))
                {
                    return false;
                }
            }

            return base.CanInstallOnThisMachine();
        }
    }
}
