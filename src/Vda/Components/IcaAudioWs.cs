/*
 * Registers the x64 ICA audio package for the WS layout with the installer framework. It supplies
 * a fixed upgrade code, package path, name, costs and three prerequisites. AlreadyInstalled may
 * mark a pending upgrade in user preferences before returning the base result.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaAudioWs : VdaMsiComponent
    {
        /// <summary>
        /// Both bitness members resolve to the same x64 upgrade code and package path.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{E3A34B8B-30D2-45A7-912F-372623D198C5}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\WS\IcaAudio_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentIcaAudio;

        public override double InstallCost => 5.43793333333333;

        /// <summary>
        /// Configure and uninstall costs are zero here, unlike the TS audio component.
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
                    // This is a side effect of a plain read. Once set, the flag stays until
                    // IcaManagementTS.Install finishes its removal path.
                    InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading = true;
                }

                return base.AlreadyInstalled;
            }
        }

        public IcaAudioWs(InstallationManager manager) : base(manager)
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
