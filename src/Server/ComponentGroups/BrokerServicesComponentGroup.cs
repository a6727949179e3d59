/*
 * Defines the CONTROLLER group: three TCP ports, Server Core eligibility and a memory requirement
 * set in the constructor. InitializeComponents adds a shared set of seventeen service and plugin
 * components, then one of two further sets chosen by MetaInstallerApplication.IsCloud, so the
 * group's contents depend on that flag when the components are initialized. PrepareInstall runs
 * the base preparation and pauses afterwards, but only on upgrade. The install check refuses a
 * fixed list of OS versions on server OSes before it defers to the base check.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class BrokerServicesComponentGroup : InstallableComponentGroup
    {
        public override string CommandLineName { get { return "CONTROLLER"; } }

        /// <summary>
        /// TcpPorts returns this instance's list itself, not a copy, so its order 80, 89, 443 is
        /// what callers see.
        /// </summary>
        private readonly List<string> tcpPorts = new List<string> { "80", "89", "443" };
        public override IList<string> TcpPorts
        {
            get { return tcpPorts; }
        }

        protected override bool CanBeInstalledOnServerCore { get { return true; } }

        public BrokerServicesComponentGroup(InstallationManager manager) : 
            base(Resources.ComponentGroupBrokerServices, Resources.ComponentGroupBrokerServicesHotkey,
            Resources.ComponentGroupBrokerServicesDescription, manager)
        {
            // Set in the constructor body, which runs after the base constructor, so this value
            // replaces any value the base set.
            TotalPhysicalMemoryRequired = 5120; // 5GB
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent<TelemetryServiceComponent>());
            Components.Add(Manager.GetComponent<TrustServiceComponent>());
            Components.Add(Manager.GetComponent<StormBrokerComponent>());
            Components.Add(Manager.GetComponent<ADIdentityServiceComponent>());
            Components.Add(Manager.GetComponent<AppLibraryServiceComponent>());
            Components.Add(Manager.GetComponent<ConfigurationServiceComponent>());
            Components.Add(Manager.GetComponent<ConfigurationLoggingServiceComponent>());
            Components.Add(Manager.GetComponent<DelegatedAdminServiceComponent>());
            Components.Add(Manager.GetComponent<DesktopUpdateManagerServiceComponent>());
            Components.Add(Manager.GetComponent<HostingUnitServiceComponent>());
            Components.Add(Manager.GetComponent<MonitoringServiceComponent>());
            Components.Add(Manager.GetComponent<EnvTestServiceComponent>());
            Components.Add(Manager.GetComponent<OrchestrationServiceComponent>());
            Components.Add(Manager.GetComponent<AzureRMPluginComponent>());
            Components.Add(Manager.GetComponent<VdaWolPluginComponent>());
            Components.Add(Manager.GetComponent<GoogleCloudPlatformPlugin>());
            Components.Add(Manager.GetComponent<OciPluginComponent>());
            // Cloud builds add seven more components and other builds add four different ones, so
            // the two sets never appear together in one group.
            if (MetaInstallerApplication.IsCloud)
            {
                Components.Add(Manager.GetComponent<CloudIdentitySnapInComponent>());
                Components.Add(Manager.GetComponent<CloudProxyServiceComponent>());
                Components.Add(Manager.GetComponent<CloudRestServiceComponent>());
                Components.Add(Manager.GetComponent<VdaUpdateServiceComponent>());
                Components.Add(Manager.GetComponent<AWSWorkspacePluginComponent>());
                Components.Add(Manager.GetComponent<Windows365PluginComponent>());
                Components.Add(Manager.GetComponent<MoonshotPluginComponent>());//moonshot for new unified nutanix plugin
            }
            else
            {
                Components.Add(Manager.GetComponent<AnalyticsServiceComponent>());
                Components.Add(Manager.GetComponent<StorefrontServiceComponent>());
                Components.Add(Manager.GetComponent<SiteManagerComponent>());
                Components.Add(Manager.GetComponent<WakeOnLanComponent>());
            }
        }

        public override void PrepareInstall()
        {
            base.PrepareInstall();
            // The pause begins only after base.PrepareInstall returns and blocks the calling
            // thread for 10 * 1000 = 10000 milliseconds; fresh installs skip it.
            if (InstallationEnvironment.Upgrading)
            {
                // Breather for registry synchronization to complete, so GPO machine principal tab is ready
                global::System.Threading.Thread.Sleep(10 * 1000);
            }
        }

        public override bool CanInstallOnThisMachine()
        {
            // Only server OSes are filtered here; on a non-server OS the listed values are never
            // checked and the base check decides. Example: WindowsServer2012R2 on a server OS
            // returns false, while WindowsServer2016 reaches base.CanInstallOnThisMachine.
            if (InstallationEnvironment.IsServerOS)
            {
                if ((InstallationEnvironment.OSVersion == OS.WindowsServer2008R2) ||
                    (InstallationEnvironment.OSVersion == OS.WindowsServer2012) ||
                    (InstallationEnvironment.OSVersion == OS.WindowsServer2012R2) ||
                    (InstallationEnvironment.OSVersion == OS.Windows10MS) ||
                    (InstallationEnvironment.OSVersion == OS.Windows11MS))
                {
                    return false;
                }
            }

            return base.CanInstallOnThisMachine();
        }
    }
}
