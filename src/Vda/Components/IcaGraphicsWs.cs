/*
 * Registers the x64 ICA graphics package for the WS layout with the installer framework. It
 * supplies an upgrade code, package path, name, costs and three prerequisites. AlreadyInstalled
 * may mark a pending upgrade in shared user preferences before it returns the base result.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaGraphicsWs : VdaMsiComponent
    {
        /// <summary>
        /// The 32-bit slots reuse the 64-bit upgrade code and package path.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{F8A5E915-5E58-49D4-893C-FDC1F86E5B31}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\WS\IcaGraphics_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaGraphics;

        /// <summary>
        /// These three cost figures are the same as those of IcaGraphicsTs.
        /// </summary>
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
                    // This is a side effect of reading: the flag persists and later makes
                    // IcaManagementTS.Install remove older products rather than install.
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }

                return base.AlreadyInstalled;
            }
        }

        public IcaGraphicsWs(InstallationManager manager) : base(manager)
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
