/*
 * Describes the server component for the installation manager. It requires a manager and roots
 * both registry paths at the server product name. It reports fixed install and configure costs
 * with zero uninstall cost, leaves ArpNoModify unset, and exposes its uninstall key path through a
 * public read-only property.
 */
using System;
using System.DirectoryServices;

namespace Obrotro.MetaInstaller
{
    public sealed class ServerMetaInstallerComponent : MetaInstallerComponent
    {
        public ServerMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }
            Manager = manager;
            
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.Server;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.Server;
        }

        public override double InstallCost
        {
            get { return 1.8702; }
        }

        public override double ConfigureCost
        {
            get { return 0.000714285714285714; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        /// <summary>
        /// This returns ArpRegistryKeyPath as set in the constructor, that is
        /// SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Desktop Delivery Controller,
        /// unless the base class changes it later.
        /// </summary>
        public string ServerMIArpKeyPath
        {
            get
            {
                return ArpRegistryKeyPath;
            }
        }

    }
}
