/*
 * Describes the profile management MSI. One upgrade code and the 64-bit package path serve both
 * architectures, the cost weights are fixed, and the VC runtime component is declared as the only
 * dependency.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class UpmComponent : VdaMsiComponent
    {
        /// <summary>
        /// The 32-bit upgrade code and path forward to the 64-bit ones, so both architectures
        /// resolve to the same package.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{DA464100-2415-471F-A52E-6342AE9D9CDC}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "ProfileManagement\\profilemgt_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentUpm;

        public override double InstallCost => 7.94002272727273;

        public override double ConfigureCost => 0.00182272727272727;

        public override double UninstallCost => 0;

        /// <summary>
        /// Is this component helper optional during Core Install?
        /// </summary>
        public override bool IsOptionalComponent => true;

        public UpmComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            // The dependency is the instance held by the manager, looked up by type, so it is
            // shared with other components that list it.
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
        }
    }
}
