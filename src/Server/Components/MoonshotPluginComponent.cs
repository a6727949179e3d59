/*
 * Registers the Moonshot plugin as a server MSI component. It gives architecture-specific upgrade
 * codes and package paths under the controller folder, fixed cost figures including a non-zero
 * uninstall cost, and a display name from non-localized resources.
 */
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class MoonshotPluginComponent : ServerMsiComponent
    {
        // MSI Properties
        protected override string UpgradeCode32 { get { return "{BF6F6F6B-6943-4208-8C4F-CC1E881F7647}"; } }
        protected override string UpgradeCode64 { get { return "{FA177F50-3B47-4BAF-BCDA-BB5AFC17F856}"; } }

        // Overridable Component Information
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\MoonshotPlugin_x86.msi"; } }

        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\MoonshotPlugin_x64.msi"; } }

        public MoonshotPluginComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.08303333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.00166666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0.22498; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentMoonshotPlugin; }
        }

        /// <summary>
        /// Left empty, so no other components are added as dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
