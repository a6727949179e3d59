/*
 * Describes the PowerShell snap-in package that TrustServiceComponent lists as a dependency, with
 * separate 32- and 64-bit upgrade codes and paths and no dependencies of its own. It can install
 * only when the base rules pass and the OS is a server, a supported workstation, or one of two
 * listed OS values.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Defines the Trust Service PowerShell snap-in
    /// </summary>
    internal sealed class TrustServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32 { get { return "{7B2148F8-9609-0C1E-28E5-41C75180F6DE}"; } }
        protected override string UpgradeCode64 { get { return "{70BB7233-A1A9-5CBB-B0CC-797F2C04C03B}"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\Trust_PowerShellSnapIn_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\Trust_PowerShellSnapIn_x64.msi"; } }

        public TrustServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.003; }
        }

        public override double ConfigureCost
        {
            get { return 0.002; }
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentTrustServiceSDK; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        public override bool CanInstallOnThisMachine()
        {
            // Uses the same gate as StormSdkComponent: the base check first, then any one of the
            // four OS conditions. Unlike that component, it leaves the incompatible-products check
            // at its base setting.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
