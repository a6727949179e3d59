/*
 * Describes the multimedia video package from the TS folder, reusing the 64-bit upgrade code and
 * MSI for both architectures. Its AlreadyInstalled getter takes part in the shared HDX migration
 * flag. Any installed version, while IsHdxMsiUpgrade is false, sets CoreHdxDomainMsiUpgrading,
 * which IcaManagementWS.Install reads to decide whether to run its migration pass.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// MultimediaVideoTs component definition.
    /// </summary>
    public sealed class MultimediaVideoTs : VdaMsiComponent
    {
        /// <inheritdoc />
        protected override string UpgradeCode32 => UpgradeCode64;

        /// <inheritdoc />
        protected override string UpgradeCode64 => @"{90E36019-F20C-4765-96CF-D6E16127966A}";

        /// <inheritdoc />
        protected override string MsiPath32 => MsiPath64;

        /// <inheritdoc />
        protected override string MsiPath64 => @"Virtual Desktop Components\TS\MultimediaVideoTs_x64.msi";

        /// <inheritdoc />
        public override string Name => NonLocalizedResources.ComponentMultimediaVideo;

        /// <inheritdoc />
        public override double InstallCost => 11.272375;

        /// <inheritdoc />
        public override double ConfigureCost => 0.0045;

        /// <inheritdoc />
        public override double UninstallCost => 2.4746;

        /// <inheritdoc />
        public override bool AlreadyInstalled
        {
            get
            {
                // The flag is only ever set here, never cleared; IcaManagementWS.Install is what
                // clears it.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading= true;

                return base.AlreadyInstalled;
            }
        }

        /// <inheritdoc />
        public MultimediaVideoTs(InstallationManager manager) : base(manager)
        {
        }

        /// <inheritdoc />
        protected override void InitializeDependencies()
        {
            //Add .NET v4.8 and VC Runtime (32 and 64 bit) as prerequisites
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }
    }
}
