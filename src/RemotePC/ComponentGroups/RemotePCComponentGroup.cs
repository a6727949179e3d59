/*
 * Defines the install group behind the REMOTEPC command-line name. It reports the TCP and UDP
 * ports the group uses, registers which of its components may be excluded on the command line, and
 * builds its ordered component list. Every add, remove and index call works on the instances
 * Manager.GetComponent returns for each type. During a core HDX domain MSI upgrade, the eight
 * Ica/WmiSdk components are moved before the operation into one block after telemetry or CDF. On
 * any upgrade, PrepareInstall and PostInstall each pause ten seconds after their base work.
 */
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Vda.Components;
using System.Collections.Generic;

using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.RemotePC.ComponentGroups
{
    /// <summary>
    /// Component Group for Remote PC Access
    /// </summary>
    public sealed class RemotePCComponentGroup: InstallableComponentGroup
    {
        /// <summary>
        /// Tcp Ports for Remote PC 
        /// </summary>
        public override IList<string> TcpPorts => _tcpPorts;

        /// <summary>
        /// Udp Ports for Remote PC
        /// </summary>
        public override IList<string> UdpPorts => _udpPorts;

        /// <summary>
        /// Port numbers are kept as strings because TcpPorts and UdpPorts expose
        /// IList&lt;string&gt;. The values 443, 1494 and 2598 each have both a TCP and a UDP
        /// constant.
        /// </summary>
        public const string DefaultBrokerAgentPortNumber = "80";
        internal const string DefaultIcaPortNumber = "1494";
        internal const string DefaultCgpPortNumber = "2598";
        internal const string DefaultHTTP5PortNumber = "8008";
        internal const string DefaufltHdxTlsDtlsNumber = "443";
        internal const string DefaultUdpIcaPortNumber = "1494";
        internal const string DefaultUdpCgpPortNumber = "2598";
        internal const string DefaultUdpHdxTlsDtls = "443";

        /// <summary>
        /// Holds five TCP entries in this order: 80, 443, 1494, 2598, 8008. TcpPorts returns this
        /// same list instance, not a copy.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string>
        {
            DefaultBrokerAgentPortNumber,
            DefaufltHdxTlsDtlsNumber,
            DefaultIcaPortNumber,
            DefaultCgpPortNumber,
            DefaultHTTP5PortNumber
        };

        /// <summary>
        /// Holds three UDP entries in this order: 443, 1494, 2598. UdpPorts returns this same list
        /// instance.
        /// </summary>
        private readonly List<string> _udpPorts = new List<string>
        {
            DefaufltHdxTlsDtlsNumber,
            DefaultUdpIcaPortNumber,
            DefaultUdpCgpPortNumber
        };
        /// <summary>
        /// Get the Component Group command line name
        /// </summary>
        public override string CommandLineName => "REMOTEPC";

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="manager"></param>
        public RemotePCComponentGroup(InstallationManager manager) :
            base(Resources.ComponentGroupRemotePc,
                Resources.ComponentGroupRemotePc,
                Resources.ComponentGroupRemotePcDescription,
                manager)
        {
            // Remote PC Setup components that should be excluded by commandline
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(TelemetryServiceComponent)).Name);
            // Each entry is the Name of the instance Manager returns for that type, and it is
            // added to InstallationEnvironment.UserPrefs rather than to this group. CDFComponent,
            // the six Ica components, MultimediaVideoWs, WmiSdk, DisconnectButtonComponent and
            // BrokerAgentComponent are installed by InitializeComponents but are not registered
            // here.
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(ObrotroBrowserContentRedirectionComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(UpsClient)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(CseComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(MachineManagementProviderComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(DirectorVdaComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(VdaMonitorPluginComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(VdaWMIProxyPluginComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(AuthenticationIdentityAssertionPluginVdaComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(VdaLogCaptureServiceComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(RendezvousV2Component)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(AppProtectionWs)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(APPvComponent)).Name);
        }

        /// <summary>
        /// This ComponentGroup's components
        /// </summary>
        protected override void InitializeComponents()
        {
            // Components to be installed
            Components.Add(Manager.GetComponent(typeof(CDFComponent)));
            // If Components starts empty, CDF sits at index 0 and telemetry at index 1, and the
            // core HDX block starts here at index 2. PerformPreOperationInitialization looks up
            // these two positions to place that block.
            Components.Add(Manager.GetComponent(typeof(TelemetryServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(IcaManagementWS)));
            Components.Add(Manager.GetComponent(typeof(IcaAppExpWs)));
            Components.Add(Manager.GetComponent(typeof(IcaAudioWs)));
            Components.Add(Manager.GetComponent(typeof(IcaDevicesWs)));
            Components.Add(Manager.GetComponent(typeof(IcaGraphicsWs)));
            Components.Add(Manager.GetComponent(typeof(IcaPrintingWs)));
            Components.Add(Manager.GetComponent(typeof(MultimediaVideoWs)));
            Components.Add(Manager.GetComponent(typeof(WmiSdk)));
            Components.Add(Manager.GetComponent(typeof(DisconnectButtonComponent)));
            Components.Add(Manager.GetComponent(typeof(ObrotroBrowserContentRedirectionComponent)));
            Components.Add(Manager.GetComponent(typeof(UpsClient)));
            Components.Add(Manager.GetComponent(typeof(CseComponent)));

            // Broker-side components follow the HDX and client-feature entries.
            // PerformPreOperationInitialization only moves the eight core HDX entries, so the
            // relative order of these stays the same.
            Components.Add(Manager.GetComponent(typeof(BrokerAgentComponent)));
            Components.Add(Manager.GetComponent(typeof(MachineManagementProviderComponent)));
            Components.Add(Manager.GetComponent(typeof(DirectorVdaComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaMonitorPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaWMIProxyPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(AuthenticationIdentityAssertionPluginVdaComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaLogCaptureServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(RendezvousV2Component)));
            Components.Add(Manager.GetComponent(typeof(AppProtectionWs)));
        }

        public override void PrepareInstall()
        {
            base.PrepareInstall();

            if (InstallationEnvironment.Upgrading)
            {                
                // On an upgrade, blocks the calling thread for 10000 ms (10 s) after the base
                // preparation has finished.
                System.Threading.Thread.Sleep(10000);
            }
        }

        public override void PostInstall()
        {
            base.PostInstall();

            if (InstallationEnvironment.Upgrading)
            {
                // The configuration tool runs only when both Upgrading and IsHdxMsiUpgrade are
                // true. The argument string and false are passed to ExecuteIcaConfigurationTool
                // unchanged.
                if (InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:Upgrade ", false);
                }                
                // The 10 s pause runs on every upgrade, whether or not the tool ran, and comes
                // after the tool when it did run.
                System.Threading.Thread.Sleep(10000);
            }
        }

        public override void PerformPreOperationInitialization()
        {
            // Outside a core HDX domain MSI upgrade, the list built by InitializeComponents is
            // left exactly as it was.
            if (InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading)
            {
                // Remove core HDX dependant components from this list.
                // They are required for the domain and not the agent msi, and their tasks will run in a follow up operation
                Components.Remove(Manager.GetComponent(typeof(IcaManagementWS)));
                Components.Remove(Manager.GetComponent(typeof(IcaAppExpWs)));
                Components.Remove(Manager.GetComponent(typeof(IcaAudioWs)));
                Components.Remove(Manager.GetComponent(typeof(IcaDevicesWs)));
                Components.Remove(Manager.GetComponent(typeof(IcaGraphicsWs)));
                Components.Remove(Manager.GetComponent(typeof(IcaPrintingWs)));
                Components.Remove(Manager.GetComponent(typeof(MultimediaVideoWs)));
                Components.Remove(Manager.GetComponent(typeof(WmiSdk)));

                // Add core HDX dependant components after this component, if it is included in the upgrade
                int iRemotePCComponentIndex = Components.IndexOf(Manager.GetComponent(typeof(TelemetryServiceComponent)));
                // With the InitializeComponents order, telemetry is at index 1 after the removals,
                // so the eight go back into indices 2 through 9. If telemetry is absent, IndexOf
                // gives -1 and CDF is used instead, putting the block at indices 1 through 8. If
                // CDF is also absent, the index stays -1 and the pre-increment makes the first
                // insert land at index 0.
                if (iRemotePCComponentIndex < 0)
                {
                    iRemotePCComponentIndex = Components.IndexOf(Manager.GetComponent(typeof(CDFComponent)));
                }

                // The pre-increment puts each insert one past the previous one, so the eight form
                // one contiguous block in this fixed order.
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(IcaManagementWS)));
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(IcaAppExpWs)));
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(IcaAudioWs)));
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(IcaDevicesWs)));
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(IcaGraphicsWs)));
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(IcaPrintingWs)));
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(MultimediaVideoWs)));
                Components.Insert(++iRemotePCComponentIndex, Manager.GetComponent(typeof(WmiSdk)));
            }            
        }
    }
}
