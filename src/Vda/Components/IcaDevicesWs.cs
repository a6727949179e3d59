/*
 * Registers the x64 ICA devices package for the WS layout with the installer framework. It gives a
 * fixed upgrade code, package path, name and costs, plus three prerequisites. Reading
 * AlreadyInstalled can set a shared pending-upgrade flag before the base check runs.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaDevicesWs : VdaMsiComponent
    {

        /// <summary>
        /// The 32-bit slots reuse the 64-bit upgrade code and path, so one x64 package covers both.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{F51EEAF0-EBEA-4001-89E5-130E59C7719E}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\WS\IcaDevices_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaDevices;

        public override double InstallCost => 5.43793333333333;

        /// <summary>
        /// Configure and uninstall costs are zero for this component.
        /// </summary>
        public override double ConfigureCost => 0;

        public override double UninstallCost => 0;

        public override bool AlreadyInstalled
        {
            get
            {
                // There are no HDX WS installer to HDX Domain installer upgrade.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    // The flag stays set after the read; IcaManagementTS.Install reads it and
                    // clears it at the end of its removal path.
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }

                return base.AlreadyInstalled;
            }
        }

        public IcaDevicesWs(InstallationManager manager) : base(manager)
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
