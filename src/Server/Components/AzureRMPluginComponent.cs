/*
 * Installer component for an Azure RM plugin package with x86 and x64 variants, no dependencies,
 * and its own Windows Installer reinstall mode.
 */
namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller;

    public sealed class AzureRMPluginComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{2DF52512-95E9-4D5E-B13B-466CAFA5F1E1}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{89F0964A-B75A-40FB-ABB4-F9730FEE6AA3}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Azure_RM_Plugin_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Azure_RM_Plugin_x64.msi"; }
        }

        public AzureRMPluginComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 1.4657666666666667; }
        }

        public override double ConfigureCost
        {
            get { return 0.0016666666666666668; }
        }

        public override double UninstallCost
        {
            get { return 0.0; }
        }

        public override string Name
        {
            get { return Properties.NonLocalizedResources.AzureRmPlugin; }
        }

        /// <summary>
        /// Windows Installer REINSTALLMODE flags: a forces every file to be reinstalled regardless
        /// of version, m and u rewrite machine and user registry entries, and s reinstalls
        /// shortcuts, so a repair or upgrade overwrites files even when the installed ones are the
        /// same or newer.
        /// </summary>
        protected override string ReinstallMode
        {
            get { return "amus"; }
        }

        protected override void InitializeDependencies()
        {
        }
    }
}
