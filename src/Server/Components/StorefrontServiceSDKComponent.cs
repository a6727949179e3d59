/*
 * Installs the SDK MSI that StorefrontServiceComponent and SiteManagerComponent list as a
 * dependency, picking the 32- or 64-bit package and upgrade code. It adds no dependencies of its
 * own. Unlike StorefrontServiceComponent, it may install on supported workstation systems as well
 * as on servers.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class StorefrontServiceSDKComponent : MsiComponent
    {
        protected override string UpgradeCode32 => "{6329ED91-2FC7-BCCC-5A94-4E92A730C0E2}";

        protected override string UpgradeCode64 => "{F118847E-8C35-9D91-50A1-05E7A4B60AAB}";

        protected override string MsiPath32 => @"Obrotro Desktop Delivery Controller\Storefront_PowerShellSnapIn_x86.msi";

        protected override string MsiPath64 => @"Obrotro Desktop Delivery Controller\Storefront_PowerShellSnapIn_x64.msi";

        public StorefrontServiceSDKComponent(InstallationManager manager)
            : base(manager)
        {
        }
    
        public override double InstallCost => 1.02376666666667;

        public override double ConfigureCost => 0.00163333333333333;

        public override double UninstallCost => 0.0;

        public override string Name => Properties.NonLocalizedResources.ComponentStorefrontServiceSDK;

        protected override void InitializeDependencies()
        {
        }

        protected override bool ShouldCheckForIncompatibleProducts => false;

        /// <summary>
        /// Needs the base check plus a server OS, a supported workstation OS, OS.Windows11MS or
        /// OS.Windows10MS.
        /// </summary>
        public override bool CanInstallOnThisMachine() => base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS || InstallationEnvironment.OSVersion == OS.Windows11MS || InstallationEnvironment.OSVersion == OS.Windows10MS);
    }
}
