/*
 * Describes the log capture service MSI. Only the 64-bit upgrade code and package path are set,
 * and the 32-bit ones are empty. The three cost weights are all 1.0, and the .NET 4.8 component is
 * the only dependency.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    internal sealed class VdaLogCaptureServiceComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 => "";
        protected override string UpgradeCode64 => "{5718B94F-18B5-40E5-81D0-A61FC3045950}";
        protected override string MsiPath32 => "";
        protected override string MsiPath64 => "Virtual Desktop Components\\VdaLogCaptureService_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentVdaLogCaptureService;

        public override double InstallCost => 1.0;

        public override double ConfigureCost => 1.0;

        public override double UninstallCost => 1.0;
        

        // Constructor
        public VdaLogCaptureServiceComponent(InstallationManager manager)
            : base(manager)
        {
          
        }

        // Called before Install, check for dependencies.
        protected override void InitializeDependencies()
        {
            // The .NET 4.8 component comes from the manager by type, so it is the same instance
            // other components list.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }
    }
}
