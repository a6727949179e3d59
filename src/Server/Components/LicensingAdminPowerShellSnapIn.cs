/*
 * Describes the licensing administration PowerShell snap-in MSI through expression-bodied
 * overrides. It gives paths and upgrade codes per architecture and fixed costs, and it has no
 * dependencies. It also turns off the incompatible-products check and applies the shared OS gate.
 */
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class LicensingAdminPowerShellSnapIn : MsiComponent
    {
        public LicensingAdminPowerShellSnapIn(InstallationManager manager)
            : base(manager)
        {
        }

        /// <summary>
        /// These paths are literal strings rather than Path.Combine results, and they sit under the
        /// same Licensing folder as the license server MSI.
        /// </summary>
        protected override string MsiPath32 => "Licensing\\LicensingAdmin_PowerShellSnapIn_x86.msi";

        protected override string MsiPath64 => "Licensing\\LicensingAdmin_PowerShellSnapIn_x64.msi";

        protected override string UpgradeCode32 => "{5C3B8EF9-B35A-456B-8FC7-06E9ED199699}";

        protected override string UpgradeCode64 => "{6BDBA44C-4068-454A-BA56-91FF7BBF4089}";

        /// <summary>
        /// Gets the component's name.
        /// </summary>
        /// <value>The name.</value>
        public override string Name => NonLocalizedResources.ComponentLicenseConfigServiceSDK;

        public override double InstallCost => 2.51336666666667;

        public override double ConfigureCost => 0.0013333333333333334;

        /// <summary>
        /// Zero for any finite MsiRatio.
        /// </summary>
        public override double UninstallCost => MsiRatio*0.0;

        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Returning false turns off the incompatible-products check for this package.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts => false;

        public override bool CanInstallOnThisMachine()
        {
            // The base check comes first; after it passes, any one of the four OS conditions is
            // enough.
            return base.CanInstallOnThisMachine() && (
                CoreUtilities.IsServerOS ||
                CoreUtilities.SupportedWorkstationOS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS ||
                InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
