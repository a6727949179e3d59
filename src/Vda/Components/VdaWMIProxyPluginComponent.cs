using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// MSI component that is not optional. Both architectures share the 64-bit package and upgrade
    /// code.
    /// </summary>
    internal sealed class VdaWMIProxyPluginComponent : VdaMsiComponent
    {
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{0C855D61-35B1-4152-9B6C-B033C5DFBE31}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "Virtual Desktop Components\\WMIProxy_x64.msi";
        public override string Name => Properties.NonLocalizedResources.ComponentVdaWMIProxyPlugin;
        
        /// <summary>
        /// The estimated install cost of the given component.
        /// </summary>
        public override double InstallCost => 1.60162068965517;

        /// <summary>
        /// The estimated configure cost of the given component.
        /// </summary>
        public override double ConfigureCost => 0.00389655172413793;

        /// <summary>
        /// The estimated UN-install cost of the given component.
        /// </summary>
        public override double UninstallCost => 3.4867;

        // Constructor
        public VdaWMIProxyPluginComponent(InstallationManager manager)
            : base(manager)
        {
        }

        // Called before Install, check for dependencies.
        protected override void InitializeDependencies()
        {
            // .NET 4.8 is declared as the only prerequisite.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }
    }
}
