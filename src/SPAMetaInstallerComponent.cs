/*
 * Describes the SPA component for the installation manager. It requires a manager, sets
 * ArpNoModify, and roots both registry paths at the SPA product name. It reports a fixed install
 * cost and zero configure and uninstall costs.
 */
using System;

namespace Obrotro.MetaInstaller
{
    public sealed class SPAMetaInstallerComponent : MetaInstallerComponent
    {
        public SPAMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }

            ArpNoModify = true;
            Manager = manager;
            
            // This key name has no brand prefix, so the path is SOFTWARE\Obrotro\Secure Private
            // Access.
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.SPA;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.SPA;
        }

        public override double InstallCost
        {
            get { return 5.0372; }
        }

        public override double ConfigureCost
        {
            get { return 0; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }
    }
}
