/*
 * Registers the x64 ICA graphics package for the TS layout with the installer framework: upgrade
 * code, package path, name, three cost figures and three prerequisites. The AlreadyInstalled
 * getter may set the shared pending-upgrade flag when some version is installed and no migration
 * is marked done, then defers to the base class.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaGraphicsTs : VdaMsiComponent
    {
        /// <summary>
        /// The 32-bit members forward to the 64-bit ones, so the same x64 package is used either
        /// way.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{540B8362-DBE9-43FD-BAE0-27FC14DEFF34}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\TS\IcaGraphics_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaGraphics;

        public override double InstallCost => 26.5877888888889;

        public override double ConfigureCost => 0.00368888888888889;

        public override double UninstallCost => 3.6896;

        public override bool AlreadyInstalled
        {
            get
            {
                // There are no HDX WS installer to HDX Domain installer upgrade.
                if (AVersionIsInstalled && !InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    // The flag is left set after this read. IcaManagementTS checks it to take its
                    // removal path and clears it when that path ends.
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }

                return base.AlreadyInstalled;
            }
        }

        public IcaGraphicsTs(InstallationManager manager) : base(manager)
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
