/*
 * Describes the MSI package whose display name comes from ComponentDirectorVdaPlugin, with its
 * upgrade code, an x64 path also used on 32-bit, and cost figures, and it depends on
 * DotNet48Component only.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Internal, so only this assembly can reference it, unlike the public sibling components.
    /// </summary>
    internal sealed class DirectorVdaComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{2CB0DF32-8046-4E21-8B06-FE2D50BEADB9}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\DirectorVDAplugin_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentDirectorVdaPlugin;

        public override double InstallCost => 3.04592068965517;

        public override double ConfigureCost => 0.00297931034482759;

        public override double UninstallCost => 0.6094;

        public DirectorVdaComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }
    }
}
