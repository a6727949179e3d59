/*
 * Describes the snap-in package paired with VdaUpdateServiceComponent, which ships only as a
 * 64-bit MSI. It has no dependencies and skips the incompatible-products check. It installs only
 * where the base rules allow, on a server or supported workstation OS.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class VdaUpdateServiceSdkComponent : MsiComponent
    {
        /// <summary>
        /// Aliases the 32-bit getters to the 64-bit ones, so a 32-bit branch in the base class gets
        /// the same upgrade code and x64 package.
        /// </summary>
        protected override string UpgradeCode32 { get { return UpgradeCode64; } }
        protected override string UpgradeCode64 { get { return "{2398B310-B53F-4417-8E75-D2243D63EB23}"; } }
        protected override string MsiPath32 { get { return MsiPath64; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\VdaUpdateService_PowerShellSnapIn_x64.msi"; } }

        public VdaUpdateServiceSdkComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.922033333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.00163333333333333; }
        }

        public override double UninstallCost
        {
            get
            {
                return 0.66118;
            }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentVdaUpdateServiceSDK; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; } // leave these to their own devices
        }

        public override bool CanInstallOnThisMachine()
        {
            // Runs the base check first, then accepts either a server or a supported workstation
            // OS; the two extra OS values accepted by StormSdkComponent are not included.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS);
        }
    }
}
