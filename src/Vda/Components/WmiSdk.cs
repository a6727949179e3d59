using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// WMI SDK MSI. Both architectures share the 64-bit package. Its dependencies include both the
    /// 64-bit and 32-bit VC runtimes.
    /// </summary>
    public sealed class WmiSdk : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{5EF300A7-49B3-4D18-AD74-730BD6951908}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "Virtual Desktop Components\\WmiSdk_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentWmiSdk;

        public override double InstallCost => 16.5877888888889;

        public override double ConfigureCost => 0.00368888888888889;

        public override double UninstallCost => 1.6896;

        /// <summary>
        /// This getter has a side effect: reading it can set CoreHdxDomainMsiUpgrading, and the
        /// flag is never reset here.
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                // WMI SDK assemblies are included within the HDX Core Domain MSI. If a version is present (as per AVersionIsInstalled)
                // and this is not an HDX MSI upgrade, CoreHdxDomainMsiUpgrading is set in UserPreferences so that the HDX Core can
                // still be upgraded.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }
                return base.AlreadyInstalled;
            }
        }

        public WmiSdk(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }
    }
}
