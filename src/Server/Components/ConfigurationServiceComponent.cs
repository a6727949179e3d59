/*
 * Defines installer components for the configuration service and its PowerShell snap-in SDK. The
 * service depends on the SDK and stops its Windows service before an upgrade. On fresh installs it
 * extends the base configuration command line with the major and minor version read from the
 * media. The SDK component reports one extra upgrade code per architecture under
 * RemoveDuringInstallUpgradeCodes, skips the incompatible-product check, and adds an OS test to
 * the base installability check.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using System;
    using System.Globalization;

    using Obrotro.MetaInstaller;

    internal sealed class ConfigurationServiceComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{6E3EE0F4-33B0-8D64-DADF-364428FD8637}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{A2596951-5918-8BBD-7587-FC75E5E9AC7F}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Configuration_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Configuration_Service_x64.msi"; }
        }

        public ConfigurationServiceComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.2556625; }
        }

        public override double ConfigureCost
        {
            get { return 1.9051; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentConfigurationService; }
        }

        protected override void InitializeDependencies()
        {
            // The SDK is added as a dependency through the manager, by type.
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationServiceSDKComponent)));
        }

        /// <summary>
        /// Relative registry key holding this service's configuration.
        /// </summary>
        public override string RegistryConfigurationPath()
        {
            return @"Configuration\Service";
        }

        protected override string CalculateConfigCommandLineParams()
        {
            System.Version mediaVersion = MetaInstallerComponent.GetMediaVersion(false);
            string _configCommandLineParams = base.CalculateConfigCommandLineParams();
            // Only in Install mode is the product version appended; other modes return the base
            // parameters unchanged. Example: media version 7.44.100 in Install mode adds "
            // /CONTROLLERPRODUCTVERSION 7.44" to the base string.
            if (InstallMode.Install == InstallationEnvironment.InstallationMode)
            {
                // Invariant culture keeps the digits free of locale-specific formatting, and the
                // leading space separates the switch from whatever the base produced.
                _configCommandLineParams = _configCommandLineParams + " /CONTROLLERPRODUCTVERSION " + mediaVersion.Major.ToString(CultureInfo.InvariantCulture) + "." + mediaVersion.Minor.ToString(CultureInfo.InvariantCulture);
            }
            return _configCommandLineParams;
        }

        public override void PrepareUpgrade()
        {
            // Stops the configuration service before the upgrade so it is not running while the
            // package replaces it.
            CoreUtilities.StopService("ObrotroConfigurationService");
        }

    }

    internal sealed class ConfigurationServiceSDKComponent : MsiComponent
    {
        protected override System.Collections.Generic.Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                // Built anew on each read with a single entry for the current architecture,
                // pairing an upgrade code with this component's own package path; on x86 the first
                // code is mapped to MsiPath32.
                return !InstallationEnvironment.IsX64() ? new System.Collections.Generic.Dictionary<string, string>() { { "{C2B93376-C6C3-404B-282F-E8B42E86FC37}", this.MsiPath32 } } : new System.Collections.Generic.Dictionary<string, string>() { { "{308012F4-CCFE-CD3B-553C-B1735639D141}", this.MsiPath64 } };
            }
        }

        protected override string UpgradeCode32
        {
            get { return "{A1840D12-9214-4E49-96AE-EF8343B92F09}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{6F37B91E-1699-45A1-919D-625B857E8C5F}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Configuration_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Configuration_PowerShellSnapIn_x64.msi"; }
        }

        public ConfigurationServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.8665875; }
        }

        public override double ConfigureCost
        {
            get { return 0.00125; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentConfigurationServiceSDK; }
        }

        protected override void InitializeDependencies()
        {

        }

        /// <summary>
        /// The SDK installs without the base incompatible-product check.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // The base check must pass, and the machine must be a server OS, a supported
            // workstation OS, Windows11MS or Windows10MS.
            return (base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS));
        }
    }
}
