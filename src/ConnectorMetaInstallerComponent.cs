/*
 * Defines the Connector component for the meta-installer. The constructor rejects a null manager,
 * hides Add/Remove Programs changes, and sets the product and uninstall registry key paths from
 * the Connector product name. The cost overrides give it weight only in the install phase.
 */
using Obrotro.MetaInstaller.Properties;
using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Component (software module) installation for Obrotro Connector.
    /// </summary>
    public sealed class ConnectorMetaInstallerComponent : MetaInstallerComponent
    {
        public ConnectorMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager), Resources.InstallationManagerException);
            }
            
            // Do not show ARP changes
            ArpNoModify = true;

            // save manager
            Manager = manager;
            // The ARP path sits under the standard Windows Uninstall key and ends in the same
            // product name as the product key.
            ProductRegistryKeyPath = $@"SOFTWARE\Obrotro\{MetaInstaller.ProductName.Connector}";
            ArpRegistryKeyPath= $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{MetaInstaller.ProductName.Connector}";
        }

        /// <summary>
        /// Only installation has a cost (7); configuring and uninstalling report 0.
        /// </summary>
        public override double InstallCost { get { return 7; } }
        public override double ConfigureCost { get { return 0; } }
        public override double UninstallCost { get { return 0; } }
    }
}
