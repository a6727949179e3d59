using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Installs the orchestration service and stops it before an upgrade.
    /// </summary>
    internal sealed class OrchestrationServiceComponent : ServerMsiComponent
    {
        // MSI Properties
        protected override string UpgradeCode32 { get { return "{93B8D389-3F52-4EA0-B2AD-FDDD8A9841E8}"; } }

        protected override string UpgradeCode64 { get { return "{A351FB4A-F0CF-2888-7608-16FBB3565990}"; } }

        // Overridable Component Information
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\Orchestration_Service_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\Orchestration_Service_x64.msi"; } }

        /// <summary>
        /// With "amus" as the reinstall mode, files, registry data and shortcuts are rewritten.
        /// </summary>
        protected override string ReinstallMode { get => "amus"; }

        public OrchestrationServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 3.37080; }
        }

        public override double ConfigureCost
        {
            get { return 1.97206666666667; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentOrchestrationService; }
        }

        /// <summary>
        /// The provisioning kit is required here in every mode, whereas the console adds it only on
        /// premises.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(OrchestrationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(PvsPowerShellSdkComponent)));
        }

        /// <summary>
        /// Returning true requests the pre-install step during upgrades as well.
        /// </summary>
        protected override bool CallPipcDuringUpgrade {
            get { return true;
            }
        }

        /// <summary>
        /// Property used to determine registry path where component will store its configurational
        /// information. Value is used to determine if component needs to be upgraded (value exists)
        /// or if component can be installed by itself (value is null).
        /// </summary>
        /// <returns>RegistryConfigurationPath</returns>
        public override string RegistryConfigurationPath()
        {
            return @"Orchestration\Service";
        }

        #region IObrotroComponent Members

        /// <summary>
        /// get the configuration command line parameters for this component
        /// </summary>
        /// <returns>command data</returns>
        protected override string CalculateConfigCommandLineParams()
        {
            // Checked first: any on-premises run that is not an upgrade gets "/INSTALL", even if
            // the environment reports an upgrade in progress.
            if (!PerformingUpgrade && MetaInstallerApplication.IsOnPrem)
            {
                return "/INSTALL";
            }
            // Outside on-premises mode, the base parameters are used.
            if (MetaInstallerApplication.IsOnPrem && (PerformingUpgrade || InstallationEnvironment.Upgrading && NeedsUpgrading)) // WaaS only works fine when not pass any parameters
            {
                return "/UPGRADE";
            }
            return base.CalculateConfigCommandLineParams();
        }

        public override void PrepareUpgrade()
        {
            // The service is stopped so that its files can be replaced during the upgrade.
            CoreUtilities.StopService("ObrotroOrchestration");
        }
        #endregion
    }
}
