
/*
 * Describes the upgrade agent MSI. It always passes INSTALL_UPDATEAGENT=1, always uses the install
 * directory, and declares no dependencies. It reports itself installable only when the user
 * preferences mark the machine as virtual.
 */
namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class VdaUpgradeAgentComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{0D5B6717-1162-4416-A1F3-C88F0FD43E6C}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "Virtual Desktop Components\\ObrotroUpgradeAgent_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentVdaUpgradeAgent;

        public override double InstallCost => 3.5765;

        public override double ConfigureCost => 0.0052;

        public override double UninstallCost => 1.90838;

        /// <summary>
        /// Is this component helper optional during Core Install?
        /// </summary>
        public override bool IsOptionalComponent => true;

        public VdaUpgradeAgentComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Adds the property before calling the base, which then adds its own parameters to the
            // same collection.
            msiParams.Append("INSTALL_UPDATEAGENT", "1");
            base.CalculateMsiParameters(msiParams);
        }

        public static bool IsInstallableOnThisMachine => InstallationEnvironment.UserPrefs.IsVirtualMachine;


        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// This is true whether or not an upgrade is running, unlike the version-dependent rule in
        /// UpsClient.
        /// </summary>
        protected override bool UseInstallDir => true;
    }
}
