/*
 * Describes the Remote PC component for the installation manager. It requires a manager, but its
 * product and uninstall registry paths use the VDA product name, not the RemotePC one. It reports
 * fixed, nonzero install, configure and uninstall costs, and it leaves ArpNoModify unset.
 */
using System;

namespace Obrotro.MetaInstaller
{
    public sealed class RemotePCMetaInstallerComponent : MetaInstallerComponent
    {
        public RemotePCMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }
            Manager = manager;

            // The paths come out as SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent and the
            // matching Uninstall key, the same ones the VDA name produces.
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.Vda;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.Vda;
        }

        public override double InstallCost
        {
            get { return 1.69804444444444; }
        }

        public override double ConfigureCost
        {
            get { return 0.241466666666667; }
        }

        public override double UninstallCost
        {
            get { return 0.0781; }
        }
    }
}
