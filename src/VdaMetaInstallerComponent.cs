using System;
using System.ServiceProcess;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// VdaMetaInstallerComponent represents a component responsible for installing the Virtual Delivery Agent (VDA).
    /// </summary>
    public sealed class VdaMetaInstallerComponent : MetaInstallerComponent
    {
        #region Constructors

        /// <summary>
        /// VdaMetaInstallerComponent constructor.
        /// </summary>
        /// <param name="manager">An InstallationManager that controls the current installation process</param>
        /// <exception cref="ArgumentNullException">Thrown when the manager is null</exception>
        public VdaMetaInstallerComponent(InstallationManager manager)
        {
            //It's not possible for the user to go further without an InstallationManager
            if (manager == null)
            {
                // "manager" matches the parameter name, so the exception identifies the argument
                // that was null.
                throw new ArgumentNullException("manager", Properties.Resources.InstallationManagerException);
            }

            Manager = manager;
            // If ProductName.Vda is null, ?. yields null and concatenating null adds nothing. Both
            // paths would then end at the trailing backslash.
            ProductRegistryKeyPath = "SOFTWARE\\Obrotro\\" + ProductName.Vda?.ToString();
            // This uses the same name as the product key above, so the product key and its entry
            // under Windows' Uninstall list share one name.
            ArpRegistryKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ProductName.Vda?.ToString();
        }

        /// <summary>
        /// VdaMetaInstallerComponent gets the cost of installing this component
        /// </summary>
        public override double InstallCost
        {
            get
            {
                // These are fixed estimates, returned the same on every machine. Install outweighs
                // configure by about 2,970 times (8.3464 / 0.00281).
                return 8.3464448275862;
            }
        }

        /// <summary>
        /// VdaMetaInstallerComponent gets the cost of configuring this component
        /// </summary>
        public override double ConfigureCost
        {
            get
            {
                return 0.00281034482758621;
            }
        }

        /// <summary>
        /// VdaMetaInstallerComponent gets the cost of uninstalling this component
        /// </summary>
        public override double UninstallCost
        {
            get
            {
                return 0.0;           //We don't have a way to accurately detect remaining install time yet.
            }
        }

        #endregion Constructors
    }
}
