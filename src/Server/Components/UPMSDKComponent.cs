/*
 * Describes a PowerShell snap-in package, listed as a dependency by StormBrokerComponent, with
 * separate 32- and 64-bit upgrade codes and paths. It has no dependencies and skips the
 * incompatible-products check. It installs only where the base rules allow, on a server or
 * supported workstation OS.
 */
using Microsoft.Win32;

using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.WizardFramework;


namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// This component installs the User Profile Manager Powershell SDK
    /// </summary>
    internal sealed class UPMSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32 { get { return "{D5082475-F840-AA30-BC69-1164384EF360}"; } }
        protected override string UpgradeCode64 { get { return "{F989A9ED-539C-5B90-AD80-673141D9F56A}"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\UserProfileManager_PowerShellSnapIn_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\UserProfileManager_PowerShellSnapIn_x64.msi"; } }

        public UPMSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 3.11476666666667; } // ~43s
        }

        public override double ConfigureCost
        {
            get { return .00166666666666667; } // ~1s
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentUPMSDK; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
        /// <summary>
        /// Turned off here, so this package does not look for incompatible products before
        /// installing.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; } // leave these to their own devices
        }
        public override bool CanInstallOnThisMachine()
        {
            // Narrower than StormSdkComponent and TrustServiceSDKComponent: the two extra OS
            // values they accept are not listed here. Once the base check succeeds, only a server
            // or supported workstation OS passes.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS);
        }
    }
}
