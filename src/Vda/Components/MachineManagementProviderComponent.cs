using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// MachineManagementProvider Component Definition.
    /// </summary>
    public sealed class MachineManagementProviderComponent : VdaMsiComponent
    {
        /// <inheritdoc />
        protected override string UpgradeCode32 => UpgradeCode64;

        /// <inheritdoc />
        protected override string UpgradeCode64 => @"{FE52D6EF-6372-459D-8575-B84AC98D24B8}";

        /// <inheritdoc />
        protected override string MsiPath32 => MsiPath64;

        /// <inheritdoc />
        protected override string MsiPath64 => @"Virtual Desktop Components\MachineManagementProvider_x64.msi";

        /// <inheritdoc />
        public override string Name => NonLocalizedResources.ComponentMachineManagementProvider;

        /// <inheritdoc />
        public override double InstallCost => 4.65993448275862;

        /// <inheritdoc />
        public override double ConfigureCost => 0.00488275862068966;

        /// <inheritdoc />
        public override double UninstallCost => 0.9111;

        /// <inheritdoc />
        public MachineManagementProviderComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <inheritdoc />
        protected override void InitializeDependencies()
        {
        }

        /// <inheritdoc />
        protected override bool UseInstallDir => true;
    }
}
