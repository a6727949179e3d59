/*
 * Installer component for a REST API service delivered as one MSI for both architectures. It
 * derives from MsiComponent rather than ServerMsiComponent and has no dependencies and no
 * overrides beyond its package data.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;
    using Obrotro.MetaInstaller.Properties;

    public sealed class CloudRestServiceComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{C4BE0E2B-4E34-4202-A397-B87EB9FB6742}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{CB7ABB89-456A-4C8F-8B6A-E0108D8E8828}"; }
        }

        /// <summary>
        /// The x86 and x64 paths name the same file; only the upgrade codes above differ per
        /// architecture.
        /// </summary>
        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\XenDesktopRestApiService.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\XenDesktopRestApiService.msi";
            }
        }

        public CloudRestServiceComponent(InstallationManager manager) : base(manager)
        {

        }

        public override double InstallCost
        {
            get { return 2.79936; }
        }

        public override double ConfigureCost
        {
            get { return 1.92132; }
        }

        public override double UninstallCost
        {
            get { return 1.26026; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentCloudRestService; }
        }

        /// <summary>
        /// No other component is required before this one.
        /// </summary>
        protected override void InitializeDependencies()
        {

        }
    }
}
