/*
 * Describes a server MSI plug-in with distinct 32- and 64-bit upgrade codes and packages and no
 * dependencies. It overrides only its codes, paths, costs, name and empty dependency list, so the
 * install gate and the configuration and upgrade behaviour come from the base class. It has a
 * near-zero configure cost and zero uninstall cost.
 */
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    public sealed class Windows365PluginComponent : ServerMsiComponent
    {
        /// <summary>
        /// Unlike VdaWolPluginComponent, each architecture here has its own upgrade code and
        /// package.
        /// </summary>
        protected override string UpgradeCode32 { get { return "{4B5F6517-AFF0-4019-AC82-24431C8D6A92}"; } }
        protected override string UpgradeCode64 { get { return "{836ECF49-476F-4F2B-9193-F8793C30E4E7}"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\Windows365Plugin_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\Windows365Plugin_x64.msi"; } }

        public Windows365PluginComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.46576666666667; }
        }

        public override double ConfigureCost
        {
            get { return 0.00166666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentWindows365Plugin; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
