/*
 * Registers the x64 ICA audio package for the TS layout with the installer framework: upgrade
 * code, package path, display name, three fixed cost figures and three prerequisites. Its only
 * logic is the AlreadyInstalled getter, which can set a shared pending-upgrade flag in user
 * preferences before it defers to the base check.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaAudioTs : VdaMsiComponent
    {
        /// <summary>
        /// The 32-bit members return the 64-bit values, so one x64 upgrade code and package serve
        /// both.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{55D43BD9-52CB-47BB-9959-AECA0252C0B8}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\TS\IcaAudio_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaAudio;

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
                    // Reading this property changes shared state: the flag stays set after the
                    // read, and IcaManagementTS uses it to choose its removal path, then clears it
                    // there.
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }

                return base.AlreadyInstalled;
            }
        }

        public IcaAudioTs(InstallationManager manager) : base(manager)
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
