/*
 * Describes the profile management VDA plugin MSI. The 64-bit upgrade code and package path also
 * serve the 32-bit case, the cost weights are fixed, and the VC runtime component is its only
 * dependency.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class UpmVdaPluginComponent : VdaMsiComponent
    {
        /// <summary>
        /// The 32-bit properties return the 64-bit values, so there is one package whichever
        /// architecture is asked for.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{E926D230-8DFB-47CA-B61A-D45CC138B023}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "Virtual Desktop Components\\UpmVDAPlugin_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentUpmVDAPlugin;

        public override double InstallCost => 4.542325;

        public override double ConfigureCost => 0.00297142857142857;

        public override double UninstallCost => 0;

        /// <summary>
        /// Is this component helper optional during Core Install?
        /// </summary>
        public override bool IsOptionalComponent => true;

        public UpmVdaPluginComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            // Resolved by type from the manager, so this is the same runtime instance other
            // components depend on.
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
        }
    }
}
