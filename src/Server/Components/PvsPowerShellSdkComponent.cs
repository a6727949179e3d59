/*
 * Registers the PVS PowerShell SDK as an MSI component whose packages sit under the DesktopStudio
 * folder, with upgrade codes, fixed costs and a resource-based name. It declares no dependencies
 * and skips the incompatible-product check. Installation is limited to a server, a supported
 * workstation or two listed Windows editions, and it turns on the base class's install-directory
 * setting.
 */
using Obrotro.MetaInstaller.Properties;


namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class PvsPowerShellSdkComponent : MsiComponent
    {
        // MSI Properties
        protected override string UpgradeCode32 { get { return "{5991593C-E503-494F-B6DB-DFAD87A4C96D}"; } }

        protected override string UpgradeCode64 { get { return "{DDAFC316-D278-4C41-9C79-569994F6E233}"; } }

        // Overridable Component Information
        protected override string MsiPath32 { get { return @"DesktopStudio\PVS PowerShell SDK.msi"; } }

        protected override string MsiPath64 { get { return @"DesktopStudio\PVS PowerShell SDK x64.msi"; } }

        public PvsPowerShellSdkComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.69173333333333275; }
        }

        public override double ConfigureCost
        {
            get { return 0.002; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        /// <summary>
        /// Empty, so no dependencies are declared for this component.
        /// </summary>
        protected override void InitializeDependencies()
        {

        }

        /// <summary>
        /// Returns false, turning off the incompatible-product check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts { get { return false; } }
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
        public override string Name
        {
            get { return NonLocalizedResources.ComponentPVSPowerShellSDK; }
        }

        /// <summary>
        /// Overrides the base setting with true for this package.
        /// </summary>
        protected override bool UseInstallDir { get { return true; } }
    }
}
