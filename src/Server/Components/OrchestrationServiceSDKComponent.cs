/*
 * Registers the orchestration PowerShell snap-in as a plain MSI component with its upgrade codes,
 * package paths under the controller folder, fixed costs, a resource-based name and no
 * dependencies. Installation is allowed only when the base check passes and the OS is a server, a
 * supported workstation, or one of the two listed Windows 10/11 editions.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class OrchestrationServiceSDKComponent : MsiComponent
    {
        // MSI Properties
        protected override string UpgradeCode32 { get { return "{53BCFCDD-551B-EC85-6254-31E02606700A}"; } }

        protected override string UpgradeCode64 { get { return "{49C3EB42-710D-F362-453D-6844CCBD918F}"; } }

        // Overridable Component Information
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\Orchestration_PowershellSnapIn_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\Orchestration_PowershellSnapIn_x64.msi"; } }

        public OrchestrationServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.00936666666667; }
        }

        public override double ConfigureCost
        {
            get { return 0.00126666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentOrchestrationServiceSDK; }
        }

        protected override void InitializeDependencies()
        {
        }
        public override bool CanInstallOnThisMachine()
        {
            // The base check is evaluated first and short-circuits the OS tests when it fails.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS) ;
        }
    }
}
