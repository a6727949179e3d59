/*
 * Describes the PowerShell snap-in MSI for the Analytics service, with per-architecture upgrade
 * codes and package paths, small costs and no dependencies. It turns off the incompatible-product
 * check and allows install only where the base check passes and an operating-system rule holds.
 * Unlike the AD Identity SDK, it names no older products to remove during install.
 */
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// SDK for Analytics Service.
    /// </summary>
    internal sealed class AnalyticsServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{EE57CC27-5016-26C7-8FB3-28D6985DF9E5}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{670F89E6-CFFD-4A7F-0A08-44945EFD896D}"; }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Analytics_PowerShellSnapIn_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\Analytics_PowerShellSnapIn_x64.msi";
            }
        }

        public AnalyticsServiceSDKComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.9887375; }
        }

        public override double ConfigureCost
        {
            get { return 0.0009875; }
        }

        public override double UninstallCost
        {
            get { return 0; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentAnalyticsServiceSDK; }
        }

        protected override void InitializeDependencies() { }

        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        public override bool CanInstallOnThisMachine()
        {
            // Same rule as the AD Identity SDK: a false base result ends the check. Otherwise any
            // one condition is enough: a server OS, a supported workstation OS, or OSVersion
            // exactly equal to Windows11MS or Windows10MS. Those two values are compared for
            // equality, not as a range.
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);
        }
    }
}
