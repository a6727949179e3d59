using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// MSI component that is not optional. The 64-bit package and upgrade code serve both
    /// architectures.
    /// </summary>
    internal sealed class VdaMonitorPluginComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{BCD85E54-50BE-4C33-84BB-3B28A6D0F198}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "Virtual Desktop Components\\VdaMonitorPlugin_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentVdaMonitorPlugin;

        /// <summary>
        /// The estimated install cost of the given component.
        /// </summary>
        public override double InstallCost => 10.0386551724138;

        /// <summary>
        /// The estimated configure cost of the given component.
        /// </summary>
        public override double ConfigureCost => 0.00262068965517241;

        /// <summary>
        /// The estimated UN-install cost of the given component.
        /// </summary>
        public override double UninstallCost => 0.9218;

        // Constructor
        public VdaMonitorPluginComponent(InstallationManager manager)
            : base(manager)
        {
        }

        // Called before Install, check for dependencies.
        protected override void InitializeDependencies()
        {
            // .NET 4.8 is declared as the only prerequisite.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }
    }
}
