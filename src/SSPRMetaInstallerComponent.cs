/*
 * Describes the SSPR component for the installation manager. It requires a manager, sets
 * ArpNoModify, and roots both registry paths at the SSPR product name. It reports an install cost
 * of 7 and zero configure and uninstall costs.
 */
using System;

namespace Obrotro.MetaInstaller
{
    public sealed class SSPRMetaInstallerComponent : MetaInstallerComponent
    {
        public SSPRMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }

            ArpNoModify = true;
            Manager = manager;
            
            // This yields SOFTWARE\Obrotro\Obrotro Self Service Password Reset and the matching
            // Uninstall subkey.
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.SSPR;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.SSPR;
        }

        public override double InstallCost
        {
            get { return 7; }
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
