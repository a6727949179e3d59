/*
 * Installs a service MSI on server operating systems only, through ServerMsiComponent, taking the
 * 32- or 64-bit package and upgrade code from the overrides. It has dependencies only on
 * on-premises runs, and it stops its service before an upgrade.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class StorefrontServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32 => "{C0180C12-2F74-CCA6-8F68-4D613EE74287}";

        protected override string UpgradeCode64 => "{B2665BB5-1685-1527-E8B9-B2E47260CB99}";

        protected override string MsiPath32 => @"Obrotro Desktop Delivery Controller\Storefront_Service_x86.msi";

        protected override string MsiPath64 => @"Obrotro Desktop Delivery Controller\Storefront_Service_x64.msi";

        public StorefrontServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }
     
        public override double InstallCost => 3.08376666666667;

        public override double ConfigureCost => 1.97906666666667;

        public override double UninstallCost => 0.0;

        public override string Name =>  Properties.NonLocalizedResources.ComponentStorefrontService;

        protected override void InitializeDependencies()
        {
            // When MetaInstallerApplication.IsOnPrem is false the list stays empty. Otherwise
            // DotNet48Component and the SDK component are added, plus the privileged service
            // component on 64-bit machines.
            if (MetaInstallerApplication.IsOnPrem)
            {
                Dependencies.Add(Manager.GetComponent<DotNet48Component>());
                Dependencies.Add(Manager.GetComponent(typeof(StorefrontServiceSDKComponent)));

                if (InstallationEnvironment.IsX64())
                {
                    Dependencies.Add(Manager.GetComponent(typeof(ObrotroPrivilegedServiceComponent)));
                }
            }
        }

        public override string RegistryConfigurationPath()
        {
            return @"Storefront\Service";
        }

        /// <summary>
        /// Stops the service by name before the upgrade; nothing else is prepared here.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroStorefront");
        }
    }
}
