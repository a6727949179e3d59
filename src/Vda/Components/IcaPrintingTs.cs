/*
 * Describes the ICA printing package from the TS folder. The 32-bit members return the 64-bit
 * values, so one MSI and one upgrade code serve both architectures. Reading AlreadyInstalled can
 * set the shared CoreHdxDomainMsiUpgrading flag, which IcaManagementWS.Install reads to decide
 * whether to run its migration pass. Its prerequisites are .NET 4.8 and both VC runtimes.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// IcaPrintingTs component definition.
    /// </summary>
    public sealed class IcaPrintingTs : VdaMsiComponent
    {
        /// <inheritdoc />
        protected override string UpgradeCode32 => UpgradeCode64;

        /// <inheritdoc />
        protected override string UpgradeCode64 => @"{247F7E3F-6F1E-4C5B-A14E-B63D40235F28}";

        /// <inheritdoc />
        protected override string MsiPath32 => MsiPath64;

        /// <inheritdoc />
        protected override string MsiPath64 => @"Virtual Desktop Components\TS\IcaPrinting_x64.msi";

        /// <inheritdoc />
        public override string Name => NonLocalizedResources.ComponentIcaPrinting;

        /// <inheritdoc />
        public override double InstallCost => 26.3496444444444;

        /// <inheritdoc />
        public override double ConfigureCost => 0.00518888888888889;

        /// <inheritdoc />
        public override double UninstallCost => 3.1014;

        /// <inheritdoc />
        public override bool AlreadyInstalled
        {
            get
            {
                // Any installed version, before IsHdxMsiUpgrade is set, marks migration as
                // pending. The installed answer itself still comes from the base class.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;

                return base.AlreadyInstalled;
            }
        }

        /// <inheritdoc />
        public IcaPrintingTs(InstallationManager manager) : base(manager)
        {
        }

        /// <inheritdoc />
        protected override void InitializeDependencies()
        {
            //Add .NET 4.8 and VC Runtime (32 and 64 bit) as prerequisites
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }
    }
}
