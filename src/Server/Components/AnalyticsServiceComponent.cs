/*
 * Describes the Analytics service as a server component installed from an MSI. It gives
 * per-architecture upgrade codes and package paths, costs and the registry subpath for its
 * settings. Its one dependency, the Analytics SDK, is registered only when the application runs
 * on-premises. PrepareUpgrade stops the Analytics service before msiexec runs.
 */
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Analytics service component.
    /// </summary>
    internal sealed class AnalyticsServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{061C21E1-7F49-2C5F-4C45-3C2E4644AA6F}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{2CC53C3F-87C9-DA9F-5302-EB5378A6584C}"; }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Analytics_Service_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Analytics_Service_x64.msi";
            }
        }

        public AnalyticsServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.36995; }
        }

        public override double ConfigureCost
        {
            get { return 1.8798375; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentAnalyticsService; }
        }

        protected override void InitializeDependencies()
        {
            // When IsOnPrem is false this method adds nothing, so the SDK is not pulled in through
            // this component.
            if (MetaInstallerApplication.IsOnPrem)
            {
                Dependencies.Add(Manager.GetComponent(typeof(AnalyticsServiceSDKComponent)));
            }
        }

        /// <summary>
        /// Returns the registry path for this Component HKLM\Software\Obrotro\Install\MODULENAME
        /// </summary>
        /// <returns>Registry path</returns>
        public override string RegistryConfigurationPath()
        {
            return @"Analytics\Service";
        }

        /// <summary>
        /// Called before msiexec is invoked, in case we need to pre-stop a service
        /// and stop it from reverting.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // StopService gets only this literal, which must match the service the Analytics
            // package installs.
            CoreUtilities.StopService("ObrotroAnalytics");
        }
    }
}
