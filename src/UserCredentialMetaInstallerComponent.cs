/*
 * Describes the user credential service component for the installation manager. It requires a
 * manager, sets ArpNoModify, and roots both registry paths at the UserCredential product name. It
 * reports an install cost of 7 and zero configure and uninstall costs.
 */
using System;
using System.Security.Principal;

namespace Obrotro.MetaInstaller
{
    public sealed class UserCredentialMetaInstallerComponent : MetaInstallerComponent
    {
        public UserCredentialMetaInstallerComponent(InstallationManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }

            ArpNoModify = true;
            Manager = manager;
            
            // This yields SOFTWARE\Obrotro\Obrotro User Credential Service and the matching
            // Uninstall subkey.
            ProductRegistryKeyPath = @"SOFTWARE\Obrotro\" + ProductName.UserCredential;
            ArpRegistryKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductName.UserCredential;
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
