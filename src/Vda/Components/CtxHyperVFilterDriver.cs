/*
 * Declares an optional MSI component for a filter driver package with no dependencies, reusing the
 * 64-bit upgrade code and path for 32-bit. Its static IsInstallableOnThisMachine hides the base
 * member with new, so it applies only when called through this type, and it requires both the
 * user's virtual-machine preference and a detected Hyper-V machine.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class CtxHyperVFilterDriver : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{D3A0A855-7577-4313-A815-CCEB5778AEAE}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\CtxVMflt_MSI_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentCtxHyperVFilterDriver;

        public override double InstallCost => 10.0386551724138;

        public override double ConfigureCost => 0.00262068965517241;

        public override double UninstallCost => 0.9218;

        public override bool IsOptionalComponent => true;

        public CtxHyperVFilterDriver(InstallationManager manager)
            : base(manager)
        {
        }

        // Return true if we're on a HyperV machine.
        public new static bool IsInstallableOnThisMachine => InstallationEnvironment.UserPrefs.IsVirtualMachine && CoreUtilities.IsVirtualMachine(VMType.HyperV);

        /// <summary>
        /// Left empty, so this package adds no other components to the plan.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
