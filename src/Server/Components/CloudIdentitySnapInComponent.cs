/*
 * Installer component for the identity PowerShell snap-in, with x86 and x64 packages, no
 * dependencies, no incompatible-product check, and installation limited by operating system.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;
    using Obrotro.MetaInstaller.Prerequisites;

    public sealed class CloudIdentitySnapInComponent : MsiComponent
    {
        /// <summary>
        /// Both architecture properties return the same upgrade code; only the package path differs
        /// by architecture.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return "{F32C4C6E-8220-463B-83B9-CC00104D1DB2}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{F32C4C6E-8220-463B-83B9-CC00104D1DB2}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Identity_PowerShellSnapIn_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Identity_PowerShellSnapIn_x64.msi"; }
        }

        public CloudIdentitySnapInComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.78776; }
        }

        public override double ConfigureCost
        {
            get { return 0.0012000000000000001; }
        }

        public override double UninstallCost
        {
            get { return 0.48068; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.ComponentCloudIdentitySnapIn; }
        }

        protected override void InitializeDependencies()
        {

        }

        /// <summary>
        /// Install proceeds without the base class's incompatible-product check.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }

        /// <summary>
        /// Narrower than the other snap-in components: besides the base check, only a server OS or
        /// a supported workstation OS qualifies, and the Windows11MS and Windows10MS cases are not
        /// accepted here.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && (CoreUtilities.IsServerOS || CoreUtilities.SupportedWorkstationOS);
        }
    }
}
