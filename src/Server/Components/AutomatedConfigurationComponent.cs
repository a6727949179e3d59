/*
 * Installer component for an automated-configuration PowerShell package that is defined for 64-bit
 * machines only, with no dependencies and no incompatible-product check.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;

    public sealed class AutomatedConfigurationComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            // The 32-bit upgrade code and package path are both null, so no x86 package is named
            // for this component.
            get { return null; }
        }

        protected override string UpgradeCode64
        {
            get { return "{EC00FB73-8AA0-46AE-B869-A7D62F9E053E}"; }
        }

        protected override string MsiPath32
        {
            get { return null; }
        }

        protected override string MsiPath64
        {
            get { return @"AutomatedConfiguration\AutoConfig_PowerShell_x64.msi"; }
        }

        public AutomatedConfigurationComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 6.08639; }
        }

        public override double ConfigureCost
        {
            get { return 0.0; }
        }

        /// <summary>
        /// Unlike its zero configure cost, this component carries a nonzero uninstall cost.
        /// </summary>
        public override double UninstallCost
        {
            get { return 9.07436; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.AutomatedConfiguration; }
        }

        protected override void InitializeDependencies()
        {
        }

        /// <summary>
        /// Installation goes ahead without the base class's incompatible-product check.
        /// </summary>
        protected override bool ShouldCheckForIncompatibleProducts
        {
            get { return false; }
        }
    }
}
