/*
 * Describes a provisioning plugin MSI for the installer framework, with no dependencies and no
 * extra install steps.
 */
using System.IO;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class GoogleCloudPlatformPlugin : ServerMsiComponent
    {
        public GoogleCloudPlatformPlugin(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{6bdd5017-ae4e-42be-b0b9-510df5f9e611}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{736F5F63-BA23-438F-8AE7-6D14234B4D8B}"; }
        }

        protected override string MsiPath32
        {
            // Both architectures resolve to the same MSI file, so one package serves x86 and x64
            // even though the two upgrade codes differ.
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "Obrotro.Provisioning.Gcp.Installer.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "Obrotro.Provisioning.Gcp.Installer.msi"); }
        }

        public override double InstallCost
        {
            get { return 2.0830333333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.00166666666666667; }
        }

        public override double UninstallCost
        {
            // A fixed nonzero uninstall cost, unlike the MsiRatio-based zero used by the sibling
            // components.
            get { return 0.2249800; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentGoogleCloudPlatformPlugin; }
        }

        #endregion

        /// <summary>
        /// Empty: no dependencies are declared.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
