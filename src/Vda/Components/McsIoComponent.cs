/*
 * Describes the optional MCSIO package, for which only 64-bit values are given and which has no
 * dependencies. Its static IsInstallableOnThisMachine is true only for a virtual machine whose
 * environment mode is MasterImageMcs. Installing it always passes INSTALL_MCSIO=1 to the package,
 * and it is installed under the install directory.
 */
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// The McsIoComponent.
    /// </summary>
    public sealed class McsIoComponent : VdaMsiComponent
    {
        /// <inheritdoc />
        protected override string UpgradeCode32 => "";

        /// <inheritdoc />
        protected override string UpgradeCode64 => @"{E68E2C19-5B35-448E-9188-2BE2F99FEED9}";

        /// <inheritdoc />
        protected override string MsiPath32 => "";

        /// <inheritdoc />
        protected override string MsiPath64 => @"Virtual Desktop Components\MCSIO_x64.msi";

        /// <inheritdoc />
        public override string Name => NonLocalizedResources.ComponentMCSIO;

        /// <inheritdoc />
        public override double InstallCost => 2.1319;

        /// <inheritdoc />
        public override double ConfigureCost => 0.00113333333333333;

        /// <inheritdoc />
        public override double UninstallCost => 0;

        /// <inheritdoc />
        public override bool IsOptionalComponent => true;

        /// <inheritdoc />
        public McsIoComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <inheritdoc />
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // INSTALL_MCSIO=1 is appended first, and then the base class adds its own parameters
            // to the same collection.
            msiParams.Append("INSTALL_MCSIO", "1");
            base.CalculateMsiParameters(msiParams);
        }

        /// <summary>
        /// Returns a boolean status of whether this component is installable on this computer.
        /// </summary>
        /// <returns>True if installable. False otherwise.</returns>
        public static bool IsInstallableOnThisMachine => InstallationEnvironment.UserPrefs.IsVirtualMachine &&
                                                       InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs;

        /// <inheritdoc />
        protected override void InitializeDependencies()
        {
        }

        /// <inheritdoc />
        protected override bool UseInstallDir => true;
    }
}
