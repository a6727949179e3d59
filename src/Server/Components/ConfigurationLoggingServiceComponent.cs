/*
 * Defines installer components for a configuration-logging service and its PowerShell snap-in SDK,
 * each with x86 and x64 packages and upgrade codes. The service depends on the SDK, fetched from
 * the shared InstallationManager, and stops its Windows service before an upgrade. The SDK
 * component supplies one extra upgrade code per architecture under
 * RemoveDuringInstallUpgradeCodes. It also skips the incompatible-product check and adds an OS
 * test to the base installability check.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;

    internal sealed class ConfigurationLoggingServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{B1B93C2D-9F07-398F-5680-1F2B1A70853D}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{75EDC166-999B-55E5-9F72-3EA7119E5AC5}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_Service_x64.msi"; }
        }

        public ConfigurationLoggingServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 3.3818666666666668; }
        }

        public override double ConfigureCost
        {
            get { return 1.9687333333333334; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentConfigurationLoggingService; }
        }

        protected override void InitializeDependencies()
        {
            // Makes the SDK a dependency of the service, resolved by type through the manager.
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationLoggingServiceSDKComponent)));
        }

        /// <summary>
        /// Relative registry key for the service's configuration data.
        /// </summary>
        public override string RegistryConfigurationPath()
        {
            return @"ConfigurationLogging\Service";
        }

        public override void PrepareUpgrade()
        {
            // Stops the service before the upgrade so it is not running while its package is
            // replaced.
            CoreUtilities.StopService("ObrotroConfigurationLogging");
        }
    }

    internal sealed class ConfigurationLoggingServiceSDKComponent : MsiComponent
    {

        protected override string UpgradeCode32
        {
            get { return "{3C52E0A9-1C1C-89B3-2842-7B7CE1BCE761}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{E4D3D739-C915-83C7-E526-C1A548D5269D}"; }
        }

        protected override System.Collections.Generic.Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // Builds a fresh one-entry dictionary on each read, pairing an
                // architecture-specific upgrade code with this component's package path for the
                // same architecture; for example, on an x64 machine the only entry is the second
                // code mapped to MsiPath64.
                return !InstallationEnvironment.IsX64() ? new System.Collections.Generic.Dictionary<string, string>() { { "{C2B93376-C6C3-404B-282F-E8B42E86FC37}", this.MsiPath32 } } : new System.Collections.Generic.Dictionary<string, string>() { { "{308012F4-CCFE-CD3B-553C-B1735639D141}", this.MsiPath64 } };
            }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\ConfigurationLogging_PowerShellSnapIn_x64.msi"; }
        }

        public ConfigurationLoggingServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.5353666666666666; }
        }

        public override double ConfigureCost
        {
            get { return 0.001; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentConfigurationLoggingServiceSDK; }
        }

        protected override void InitializeDependencies()
        {

        }

        /// <summary>
        /// Installed without the base incompatible-product check.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // Requires the base check plus a server OS, a supported workstation OS, Windows11MS or
            // Windows10MS.
            return (base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS));
        }
    }
}
