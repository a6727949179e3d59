/*
 * Supplies the base MSI component with this package's upgrade code, layout-relative MSI path, name
 * and cost figures; the 32-bit code and path return the 64-bit ones, so the one x64 package is
 * used on either architecture.
 */
using System.ServiceProcess;
using Obrotro.MetaInstaller.Prerequisites;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class CseComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{0DB1DA64-30A0-470E-AE0C-CC496476926C}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Virtual Desktop Components\ObrotroCse_x64.msi";

        public override string Name => Properties.NonLocalizedResources.ComponentCse;

        public override double InstallCost => 6.04136206896552;

        public override double ConfigureCost => 0.004;

        public override double UninstallCost => 3.0531;

        public CseComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override void PrepareUpgrade()
        {
            // Called before an upgrade; stops the service by name so it is not running when the
            // package is upgraded.
            CoreUtilities.StopService(@"ObrotroCseEngine");
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            
            // VCRuntimeComponent is added on every machine; VCRuntimeComponent32 joins only when
            // the environment reports x64.
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
            }
        }

        protected override bool UseInstallDir => true;
    }
}
