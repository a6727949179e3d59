/*
 * Defines the license server group: the command-line name LICENSESERVER, three TCP ports and a
 * single license server component. It leaves CanBeInstalledOnServerCore to the base class, and its
 * install check refuses five OS values on a server OS before it defers to the base check.
 */
using System.Collections.Generic;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class LicenseServerComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "LICENSESERVER";

        public override string CommandLineName => CommandLineString;

        /// <summary>
        /// The order stays as written, 7279, 27000, then 8083, and TcpPorts hands back this list
        /// itself rather than a copy.
        /// </summary>
        private readonly List<string> tcpPorts = new List<string> { "7279", "27000", "8083" };

        public override IList<string> TcpPorts => tcpPorts;

        public LicenseServerComponentGroup(InstallationManager manager) : 
            base(Resources.ComponentGroupLicenseServer, Resources.ComponentGroupLicenseServerHotkey,
            Resources.ComponentGroupLicenseServerDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent<LicenseServerComponent>());
        }

        public override bool CanInstallOnThisMachine()
        {
            // On a server OS, WindowsServer2008R2, 2012, 2012R2 and the two MS values return
            // false; any other version, and any non-server OS, goes to the base check.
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
