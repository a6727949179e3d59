/*
 * Describes the session recording component for the installation manager. It requires a manager
 * and roots both registry paths at the SR product name. It reports an install cost of 7 and zero
 * configure and uninstall costs, and leaves ArpNoModify unset.
 */
using System;

namespace Obrotro.MetaInstaller
{
    public sealed class SRMetaInstallerComponent : MetaInstallerComponent
    {
        public SRMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }
            Manager = manager;

            // This yields SOFTWARE\Obrotro\Obrotro Session Recording and the matching Uninstall
            // subkey.
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.SR;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.SR;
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
