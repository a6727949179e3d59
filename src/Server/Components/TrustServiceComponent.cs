using System.IO;

using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Defines the Trust Service 
    /// </summary>
    internal sealed class TrustServiceComponent : ServerMsiComponent
    {
        /// <summary>
        /// Service component for the trust service; configure always passes the REST port.
        /// </summary>
        protected override string UpgradeCode32 { get { return "{95354E2F-B5B5-D193-8D10-9C10655FA5A5}"; } }
        protected override string UpgradeCode64 { get { return "{B72EB97C-1740-6BCA-10FD-78A5A6C132AA}"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\Trust_Service_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\Trust_Service_x64.msi"; } }

        public TrustServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.48476666666667; }
        }

        public override double ConfigureCost
        {
            get { return 1.99573333333333; }
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentTrustService; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            // The SDK snap-in is a dependency, so it is resolved together with the service.
            Dependencies.Add(Manager.GetComponent(typeof(TrustServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            return Path.Combine("Trust", "Service");
        }

        /// <summary>
        /// Control which parameters are used in the trust service config task.
        /// Every configuration needs to send /RestPort.
        /// </summary>
        /// <returns>string of parameters to be passed, starting with a space.</returns>
        protected override string CalculateConfigCommandLineParams()
        {
            // Appends " /RestPort <port> " to the base parameters. With port 443 the tail becomes
            // " /RestPort 443 ", and the leading space separates it from the base text.
            return base.CalculateConfigCommandLineParams() + " /RestPort " + InstallationEnvironment.UserPrefs.ConnectorPort.ToString() + " ";
        }

        /// <summary>
        /// On upgrade, stop the Trust Service so that the TrustServiceHost.exe binaries can be replaced.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // The trust service must be stopped so its host binaries can be replaced on upgrade.
            CoreUtilities.StopService("ObrotroTrust");
        }
    }
}
