namespace Obrotro.MetaInstaller.Server.Components
{
    using Obrotro.MetaInstaller.Properties;

    /// <summary>
    /// AWS workspace plugin component.
    /// </summary>
    public sealed class AWSWorkspacePluginComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32
        {
            get { return "{BDC49381-B0F6-49AF-9797-739BFAEBBA81}"; }
        }

        protected override string UpgradeCode64
        {
            // Upgrade codes link this plugin's installs across versions. They must stay stable for
            // upgrades to be detected.
            get { return "{FA446253-1F1E-4EBA-946C-FBC0E3B1EA41}"; }
        }

        protected override string MsiPath32
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\AWSWorkspacePlugin_x86.msi";
            }
        }

        protected override string MsiPath64
        {
            get
            {
                return @"Obrotro Desktop Delivery Controller\AWSWorkspacePlugin_x64.msi";
            }
        }

        /// <summary>
        /// Initializes a new instance of the AWSWorkspacePluginComponent class.
        /// </summary>
        /// <param name="manager">A instance of the application's InstallationManager.</param>
        public AWSWorkspacePluginComponent(InstallationManager manager) : base(manager)
        {
        }

        /// <summary>
        /// Gets the relative cost (time) of performing the Install method.
        /// </summary>
        public override double InstallCost
        {
            // A relative weight for progress, compared only against the other components' costs.
            get { return 1.4657666666666667; }
        }

        /// <summary>
        /// Gets the relative cost (time) of performing the Configure method.
        /// </summary>
        public override double ConfigureCost
        {
            get { return 0.0016666666666666667; }
        }

        /// <summary>
        /// Gets the relative cost (time) of performing the Remove method.
        /// </summary>
        public override double UninstallCost
        {
            get { return 0; }
        }

        /// <summary>
        /// The name of the AWS workspace plugin component.
        /// </summary>
        public override string Name
        {
            get { return NonLocalizedResources.AwsWorkspacePlugin; }
        }

        /// <summary>
        /// Initializes the component dependencies by populating the Dependencies property.
        /// </summary>
        protected override void InitializeDependencies()
        {
        }
    }
}
