/*
 * Describes the MSI package for the component named by ComponentDisconnectButton, using the x64
 * package and upgrade code on either architecture and listing .NET Framework 4.8 and both VC
 * runtimes as prerequisites.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class DisconnectButtonComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{8B2A71EC-26E8-4479-9FD6-981977A00531}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\DiscButtonInstaller_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentDisconnectButton;

        public override double InstallCost => 3.22161666666667;

        public override double ConfigureCost => 0.00481111111111111;

        public override double UninstallCost => 0.4108;

        public DisconnectButtonComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override void InitializeDependencies()
        {
            // All three prerequisites are added on every architecture, while CseComponent adds the
            // 32-bit runtime only on x64.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
        }
    }
}
