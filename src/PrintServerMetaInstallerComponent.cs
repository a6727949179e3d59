/*
 * Describes the print server component for the installation manager. It requires a manager, sets
 * ArpNoModify, and roots its product and uninstall registry paths at the print server's product
 * name. It reports a fixed install cost and zero configure and uninstall costs.
 */
using System;


namespace Obrotro.MetaInstaller
{
    public sealed class PrintServerMetaInstallerComponent : MetaInstallerComponent
    {
        public PrintServerMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }

            ArpNoModify = true;
            Manager = manager;

            // ProductName converts through ToString, giving SOFTWARE\Obrotro\Obrotro Universal
            // Print Server.
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.PrintServer;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.PrintServer;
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
