/*
 * Registers the x64 ICA devices package for the TS layout with the installer framework: upgrade
 * code, package path, name, three cost figures and three prerequisites. Its AlreadyInstalled
 * getter may set the shared pending-upgrade flag when some version is present and no earlier
 * migration is marked, then returns the base result.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaDevicesTs : VdaMsiComponent
    {

        /// <summary>
        /// The 32-bit slots forward to the 64-bit values, so only the x64 package is used.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{6B0385CF-0670-4CA5-A6DB-204CBA9C700C}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\TS\IcaDevices_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaDevices;

        public override double InstallCost => 28.9714111111111;

        public override double ConfigureCost => 0.00482222222222222;

        public override double UninstallCost => 9.1046;

        public override bool AlreadyInstalled
        {
            get
            {
                // There are no HDX WS installer to HDX Domain installer upgrade.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    // The flag persists after this read and steers IcaManagementTS.Install toward
                    // removing older products instead of installing.
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }

                return base.AlreadyInstalled;
            }
        }

        public IcaDevicesTs(InstallationManager manager) : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            // Prerequisites are added in this order: the .NET 4.8 component, then both VC runtime
            // components.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }
    }
}
