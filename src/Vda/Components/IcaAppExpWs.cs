/*
 * Describes the MSI package taken from the WS layout folder, sharing its display name,
 * AlreadyInstalled behavior and prerequisites with IcaAppExpTs but with its own upgrade code and
 * costs. Reading AlreadyInstalled may set CoreHdxDomainMsiUpgrading in the user preferences as a
 * side effect, and configuration is left entirely to the base class.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaAppExpWs : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{C4C4FE22-7C18-41BD-B72F-2F296B99840E}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\WS\IcaAppExp_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaAppExp;

        public override double InstallCost => 5.43793333333333;

        /// <summary>
        /// 0*100 evaluates to 0, so both the configure and the uninstall cost of this package are
        /// zero.
        /// </summary>
        public override double ConfigureCost => 0*100;

        public override double UninstallCost => 0*100;

        /// <summary>
        /// Returns true if any version of this component is installed
        /// </summary>
        public override bool AlreadyInstalled
        {
            // The preference is only set to true, never cleared, when some version exists and no
            // HDX MSI upgrade is marked; the getter's result is the base value either way.
            get
            {
                // Delivery Controller Setup will refuse to install over the HDX Domain Agent with no explanation
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }
                return base.AlreadyInstalled;
            }
        }

        public IcaAppExpWs(InstallationManager manager)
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
