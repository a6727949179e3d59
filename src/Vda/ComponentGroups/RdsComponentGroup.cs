/*
 * Builds and maintains the component list for the VDA component group. The constructor records
 * which component names the /includeadditional and /exclude switches may name, and
 * InitializeComponents fills the base list. PerformPreOperationInitialization then reshapes that
 * list before each operation, using resume state, UI mode, upgrade state, install mode and
 * environment mode, and writes the optional-component choices back into
 * InstallationEnvironment.UserPrefs. AddIncludeAdditionalComponents runs last, so components named
 * with /includeadditional are added on top of whatever the branch chose. The group also lists its
 * default TCP and UDP ports, and on upgrades it runs extra steps and pauses around the install.
 */
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller.Vda.ComponentGroups
{
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Management;
    using System.Threading;
    using Obrotro.MetaInstaller;
    using Obrotro.MetaInstaller.Components;
    using Obrotro.MetaInstaller.VdaComponents.Components;
    using Obrotro.MetaInstaller.WizardFramework;
    using Microsoft.Win32;

    ////////////////////////////////////////////////////////////////////////////////
    // This class defines basic properties of a ComponentGroup, as well as the
    // components contained in the group.
    sealed public class RdsComponentGroup : InstallableComponentGroup
    {
        /// <summary>
        /// TCP ports for this group, in this order: 80, 443, 1494, 2598, 8008. The initializer can
        /// use constants declared further down because const values are fixed at compile time.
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
        /// UDP ports for this group: 443, 1494, 2598. The ICA and CGP entries have the same numbers
        /// as their TCP counterparts.
        /// </summary>
        private readonly List<string> _udpPorts = new List<string>
        {
            DefaufltHdxTlsDtlsNumber,
            DefaultUdpIcaPortNumber,
            DefaultUdpCgpPortNumber
        };

        /// <summary>
        /// Ports are kept as strings because both port lists hold strings. This one is public,
        /// while the others are private or internal to the assembly.
        /// </summary>
        public const string DefaultBrokerAgentPortNumber = "80";
        private const string DefaultIcaPortNumber = "1494";
        private const string DefaultCgpPortNumber = "2598";
        private const string DefaultHTTP5PortNumber = "8008";

        /// <summary>
        /// These internal constants can be read by other types in the same assembly. Two of them
        /// share their values with the private TCP constants above.
        /// </summary>
        internal const string DefaufltHdxTlsDtlsNumber = "443";
        internal const string DefaultUdpIcaPortNumber = "1494";
        internal const string DefaultUdpCgpPortNumber = "2598";
        internal const string DefaultUdpHdxTlsDtls = "443";

        /// <summary>
        /// Returns the backing list itself, not a copy, so a caller that edits the returned list
        /// changes this group's ports.
        /// </summary>
        public override IList<string> TcpPorts { get => _tcpPorts; }

        /// <summary>
        /// Like TcpPorts, this hands out the same list instance on every call.
        /// </summary>
        public override IList<string> UdpPorts { get => _udpPorts; }

        public override string CommandLineName => "VDA";

        /// <summary>
        /// The same resource string is passed as the first two base arguments, and the description
        /// resource is passed third. The base constructor runs before this body, so Manager can be
        /// used here. Each call appends a component's Name to lists kept on the shared UserPrefs
        /// object.
        /// </summary>
        public RdsComponentGroup(InstallationManager manager)
            : base(
                Obrotro.MetaInstaller.Properties.Resources.ComponentGroupRds,
                Obrotro.MetaInstaller.Properties.Resources.ComponentGroupRds,
                Obrotro.MetaInstaller.Properties.Resources.ComponentGroupRdsDescription,
                manager)
        {
            // Add to the available list of components that can be added to VDA via /includeadditional
            InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(
                Manager.GetComponent(typeof(APPvComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(
                Manager.GetComponent(typeof(UpmComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(
                Manager.GetComponent(typeof(UpmVdaPluginComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(
                Manager.GetComponent(typeof(McsIoComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(
                Manager.GetComponent(typeof(VdaUpgradeAgentComponent)).Name);

            InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.Vda.Components.RendezvousV2Component)).Name);

            if (!CoreUtilities.IsAppServerClientCapable)
            {
                InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(Manager.GetComponent(typeof(CtxBackupComponent)).Name);
            }


            // WebSocketVdaRegistrationToolComponent is registered for /includeadditional only. It
            // never appears in the exclude list.
            InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add(
                Manager.GetComponent(typeof(WebSocketVdaRegistrationToolComponent)).Name);

            // Add to the available list of components that can be removed from VDA via /exclude
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(TelemetryServiceComponent)).Name);

            // The excludable set includes most components that InitializeComponents adds by
            // default, such as telemetry, browser content redirection, UpsClient, Cse, Director
            // and AppProtectionTs. CDF, BrokerAgent and the ICA TS components are not in it.
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(ObrotroBrowserContentRedirectionComponent)).Name);

            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(UpsClient)).Name);

            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(CseComponent)).Name);

            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(MachineManagementProviderComponent)).Name);

            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(DirectorVdaComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(VdaMonitorPluginComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(VdaWMIProxyPluginComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(AuthenticationIdentityAssertionPluginVdaComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(VdaLogCaptureServiceComponent)).Name);
            // MpsComponent and CtxHyperVFilterDriver are not in the base list. They are added
            // later according to VdaEnvironmentMode, and can be excluded here.
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(MpsComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(CtxHyperVFilterDriver)).Name);

            // The optional components registered for /includeadditional are registered again as
            // excludable, so each of them appears in both lists.
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(APPvComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(UpmComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(UpmVdaPluginComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(McsIoComponent)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(
                Manager.GetComponent(typeof(VdaUpgradeAgentComponent)).Name);

            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(RendezvousV2Component)).Name);
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(CtxBackupComponent)).Name);

            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(AppProtectionTs)).Name);
        }

        /// <summary>
        /// Builds the base list: CDF first, then telemetry, then the eight ICA TS components as one
        /// contiguous block, then the remaining services. PerformPreOperationInitialization depends
        /// on that block sitting right after telemetry or CDF when it reinserts it.
        /// </summary>
        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(CDFComponent)));
            Components.Add(Manager.GetComponent(typeof(TelemetryServiceComponent)));

            Components.Add(Manager.GetComponent(typeof(IcaManagementTS)));
            Components.Add(Manager.GetComponent(typeof(IcaAppExpTs)));
            Components.Add(Manager.GetComponent(typeof(IcaAudioTs)));
            Components.Add(Manager.GetComponent(typeof(IcaDevicesTs)));
            Components.Add(Manager.GetComponent(typeof(IcaGraphicsTs)));
            Components.Add(Manager.GetComponent(typeof(IcaPrintingTs)));
            Components.Add(Manager.GetComponent(typeof(MultimediaVideoTs)));
            Components.Add(Manager.GetComponent(typeof(WmiSdk)));

            Components.Add(Manager.GetComponent(typeof(ObrotroBrowserContentRedirectionComponent)));
            Components.Add(Manager.GetComponent(typeof(UpsClient)));
            Components.Add(Manager.GetComponent(typeof(CseComponent)));
            Components.Add(Manager.GetComponent(typeof(BrokerAgentComponent)));
            Components.Add(Manager.GetComponent(typeof(MachineManagementProviderComponent)));
            Components.Add(Manager.GetComponent(typeof(DirectorVdaComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaMonitorPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaWMIProxyPluginComponent)));
            Components.Add(Manager.GetComponent(typeof(AuthenticationIdentityAssertionPluginVdaComponent)));
            Components.Add(Manager.GetComponent(typeof(VdaLogCaptureServiceComponent)));
            Components.Add(Manager.GetComponent(typeof(AppProtectionTs)));
        }

        /// <summary>
        /// Runs the base preparation first. On an upgrade it then blocks the calling thread for 10
        /// seconds.
        /// </summary>
        public override void PrepareInstall()
        {
            base.PrepareInstall();
            if (InstallationEnvironment.Upgrading)
            {
                Thread.Sleep(10000);            
            }
        }

        /// <summary>
        /// After the base post-install step, an upgrade runs the ICA configuration tool in upgrade
        /// execution mode, but only when IsHdxMsiUpgrade is set. The argument string, including its
        /// trailing space, is passed as written. The 10-second pause applies to every upgrade,
        /// whether or not the tool ran.
        /// </summary>
        public override void PostInstall()
        {
            base.PostInstall();
            if (InstallationEnvironment.Upgrading)
            {
                if (InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade)
                {
                    ConfigUtilities.ExecuteIcaConfigurationTool("/ExecutionMode:Upgrade ", false);
                }
                Thread.Sleep(10000);                
            }

        }
        
        public override void PerformPreOperationInitialization()
        {
         
            // Passes environmentPageCall as false, so the early return in the other overload can
            // take effect.
            PerformPreOperationInitialization(false);
        }

        public override void PerformPreOperationInitialization(bool environmentPageCall)
        {
            // True only for an upgrade run in quiet mode. It is used only to keep such a run out
            // of the answer-file branch, which sends it to the branch that mirrors installed
            // components.
            Boolean isAutoUpgrade =
                InstallationEnvironment.Upgrading &&
                InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet;

            // Chooses between the WS and TS management components based on
            // IcaManagementWS.ServerVdaInstallation. The chosen component is used only for its
            // AVersionIsInstalled check below.
            InstallableComponent icaCom = (!IcaManagementWS.ServerVdaInstallation) ?
                (InstallableComponent)InstallationEnvironment.Manager.GetComponent<IcaManagementWS>() :
                (InstallableComponent)InstallationEnvironment.Manager.GetComponent<IcaManagementTS>();

            // All five conditions must hold for this early return. When they do, the method leaves
            // Components and UserPrefs as they are. Example: a fresh non-quiet install with no ICA
            // management version present, called through the parameterless overload, returns here.
            // The same call with environmentPageCall true continues.
            if (environmentPageCall == false &&
                !InstallationEnvironment.UserPrefs.InstallationResuming &&
                InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Quiet &&
                InstallationEnvironment.InstallationMode != InstallMode.Remove &&
                !icaCom.AVersionIsInstalled)
            {
                return;
            }

            // Takes the eight ICA TS components out and puts them back as one block in the same
            // order, directly after telemetry. If telemetry is absent, the block goes directly
            // after CDF.
            if (InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading)
            {
                Components.Remove(Manager.GetComponent(typeof(IcaManagementTS)));
                Components.Remove(Manager.GetComponent(typeof(IcaAppExpTs)));
                Components.Remove(Manager.GetComponent(typeof(IcaAudioTs)));
                Components.Remove(Manager.GetComponent(typeof(IcaDevicesTs)));
                Components.Remove(Manager.GetComponent(typeof(IcaGraphicsTs)));
                Components.Remove(Manager.GetComponent(typeof(IcaPrintingTs)));
                Components.Remove(Manager.GetComponent(typeof(MultimediaVideoTs)));
                Components.Remove(Manager.GetComponent(typeof(WmiSdk)));

                // Example: with the base list [CDF, Telemetry, ...], i is 1 and the block fills
                // indexes 2 to 9. If telemetry was removed, CDF is at 0 and the block starts at 1.
                // If both are missing, i stays -1 and the block starts at index 0.
                int i = Components.IndexOf(Manager.GetComponent(typeof(TelemetryServiceComponent)));
                if (i < 0)
                {
                    i = Components.IndexOf(Manager.GetComponent(typeof(CDFComponent)));
                }

                // The assignment inside the argument raises i before each Insert, so each
                // component lands directly after the one inserted before it.
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(IcaManagementTS)));
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(IcaAppExpTs)));
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(IcaAudioTs)));
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(IcaDevicesTs)));
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(IcaGraphicsTs)));
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(IcaPrintingTs)));
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(MultimediaVideoTs)));
                Components.Insert(i = i + 1, Manager.GetComponent(typeof(WmiSdk)));
            }

            // Clears every optional component before the branches below, so each call decides them
            // afresh rather than stacking on the previous result.
            Components.Remove(Manager.GetComponent(typeof(APPvComponent)));
            Components.Remove(Manager.GetComponent(typeof(UpmComponent)));
            Components.Remove(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
            Components.Remove(Manager.GetComponent(typeof(McsIoComponent)));
            Components.Remove(Manager.GetComponent(typeof(VdaUpgradeAgentComponent)));

            Components.Remove(Manager.GetComponent(typeof(RendezvousV2Component)));
            Components.Remove(Manager.GetComponent(typeof(CtxBackupComponent)));

            // Only one branch runs, checked in this order: a resumed install restores saved
            // choices, interactive mode offers every optional component, and an unattended run
            // that is neither an auto-upgrade nor a removal follows the environment mode. All
            // remaining cases mirror what is already installed.
            if (InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                if (InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent)
                {
                    Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                }

                if (InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent)
                {
                    Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                }

                if (InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent)
                {
                    Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                }                     

                if (InstallationEnvironment.UserPrefs.OptionalComponentMcsIoComponent)
                {
                    Components.Add(Manager.GetComponent(typeof(McsIoComponent)));
                }

                // On resume, the upgrade agent is restored only if its flag is set and no version
                // of it is installed.
                if (InstallationEnvironment.UserPrefs.OptionalComponentVdaUpgradeAgentComponent && !InstallationEnvironment.Manager.GetComponent(typeof(VdaUpgradeAgentComponent)).AVersionIsInstalled)
                {
                    Components.Add(Manager.GetComponent(typeof(VdaUpgradeAgentComponent)));
                }

                if (InstallationEnvironment.UserPrefs.OptionalComponentRendezvousV2)
                {
                    Components.Add(Manager.GetComponent(typeof(RendezvousV2Component)));
                }

                // CtxBackup is restored only where IsAppServerClientCapable is false, matching the
                // condition used when it was registered for /includeadditional.
                if (InstallationEnvironment.UserPrefs.OptionalComponentCtxBackup && !CoreUtilities.IsAppServerClientCapable)
                {
                    Components.Add(Manager.GetComponent(typeof(CtxBackupComponent)));
                }

                
            }
            else if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Interactive)
            {
                // Adds every optional component without setting any UserPrefs flag. CtxBackup
                // keeps the same IsAppServerClientCapable guard.
                Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                Components.Add(Manager.GetComponent(typeof(McsIoComponent)));
                Components.Add(Manager.GetComponent(typeof(VdaUpgradeAgentComponent)));
                Components.Add(Manager.GetComponent(typeof(RendezvousV2Component)));

                if (!CoreUtilities.IsAppServerClientCapable)
                {
                    Components.Add(Manager.GetComponent(typeof(CtxBackupComponent)));
                }
            }
            else if (isAutoUpgrade != true && InstallationEnvironment.InstallationMode != InstallMode.Remove)
            {
                // Automatic install uses the environmentMode answer file value to determine what
                // additional optional components to install.
                if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs ||
                    InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs)
                {
                    // Only the two master-image modes add anything in this branch: the UPM
                    // component and its VDA plugin, with their flags set. Other environment modes
                    // add no optional components here, though /includeadditional may still add
                    // some at the end.
                    Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                    Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                }
            }
            else
            {
                // Each optional component that already has an installed version is added and its
                // UserPrefs flag is set. This keeps an auto-upgrade or a removal aligned with what
                // is on the machine.
                if (InstallationEnvironment.Manager.GetComponent(typeof(APPvComponent)).AVersionIsInstalled)
                {
                    Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
                }
                if (InstallationEnvironment.Manager.GetComponent(typeof(UpmComponent)).AVersionIsInstalled)
                {
                    Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
                }
                if (InstallationEnvironment.Manager.GetComponent(typeof(UpmVdaPluginComponent)).AVersionIsInstalled)
                {
                    Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
                }
                // McsIo is also selected when MpsComponent reports its driver installed, even if
                // McsIoComponent has no installed version.
                if (InstallationEnvironment.Manager.GetComponent(typeof(McsIoComponent)).AVersionIsInstalled ||
                    MpsComponent.IsMcsIoDriverInstalled)
                {
                    Components.Add(Manager.GetComponent(typeof(McsIoComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentMcsIoComponent = true;
                }
                // The flag is set whenever the agent is installed. The component itself joins the
                // list only for a removal, so an auto-upgrade leaves it out of Components.
                if (InstallationEnvironment.Manager.GetComponent(typeof(VdaUpgradeAgentComponent)).AVersionIsInstalled)
                {
                    if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
                    {
                        Components.Add(Manager.GetComponent(typeof(VdaUpgradeAgentComponent)));
                    }
                    InstallationEnvironment.UserPrefs.OptionalComponentVdaUpgradeAgentComponent = true;
                }

                if (InstallationEnvironment.Manager.GetComponent(typeof(RendezvousV2Component)).AVersionIsInstalled)
                {
                    Components.Add(Manager.GetComponent(typeof(RendezvousV2Component)));
                    InstallationEnvironment.UserPrefs.OptionalComponentRendezvousV2 = true;
                }

                // Both conditions are needed: the IsAppServerClientCapable guard and an installed
                // version.
                if (!CoreUtilities.IsAppServerClientCapable && InstallationEnvironment.Manager.GetComponent(typeof(CtxBackupComponent)).AVersionIsInstalled)
                {
                    Components.Add(Manager.GetComponent(typeof(CtxBackupComponent)));
                    InstallationEnvironment.UserPrefs.OptionalComponentCtxBackup = true;
                }
            }

            // Clears the environment-dependent components before re-adding them by
            // VdaEnvironmentMode. Because the mode holds one value, at most one of the three
            // blocks below applies.
            Components.Remove(Manager.GetComponent(typeof(MpsComponent)));
            Components.Remove(Manager.GetComponent(typeof(CtxHyperVFilterDriver)));
            Components.Remove(Manager.GetComponent(typeof(WebSocketTokenComponent)));
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs)
            {
                Components.Add(Manager.GetComponent(typeof(MpsComponent)));
                // In MCS master-image mode, the Hyper-V filter driver is added only when
                // IsInstallableOnThisMachine is true. MpsComponent is added regardless.
                if (CtxHyperVFilterDriver.IsInstallableOnThisMachine)
                {
                    Components.Add(Manager.GetComponent(typeof(CtxHyperVFilterDriver)));
                }
            }
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs)
            {
                Components.Add(Manager.GetComponent(typeof(MpsComponent)));
            }
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.WebSocket)
            {
                Components.Add(Manager.GetComponent(typeof(WebSocketTokenComponent)));
            }

            // Runs last, so components named with /includeadditional are added after any branch
            // above and after the environment-mode choices.
            AddIncludeAdditionalComponents();
        }

        /// <summary>
        /// For each optional component that Manager finds in the include-additional list, adds it
        /// to Components and sets its UserPrefs flag. The upgrade agent is skipped when a version
        /// is already installed. CtxBackup requires IsAppServerClientCapable to be false.
        /// </summary>
        private void AddIncludeAdditionalComponents()
        {
            if(InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<APPvComponent>()))
            {
                Components.Add(Manager.GetComponent(typeof(APPvComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
            }
            if(InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<UpmComponent>()))
            {
                Components.Add(Manager.GetComponent(typeof(UpmComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
            }
            if (InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<UpmVdaPluginComponent>()))
            {
                Components.Add(Manager.GetComponent(typeof(UpmVdaPluginComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
            }          
            if (InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<McsIoComponent>()))
            {
                Components.Add(Manager.GetComponent(typeof(McsIoComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentMcsIoComponent = true;
            }
            if (InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<VdaUpgradeAgentComponent>()) && !InstallationEnvironment.Manager.GetComponent(typeof(VdaUpgradeAgentComponent)).AVersionIsInstalled)
            {
                Components.Add(Manager.GetComponent(typeof(VdaUpgradeAgentComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentVdaUpgradeAgentComponent = true;
            }

            if (InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<RendezvousV2Component>()))
            {
                Components.Add(Manager.GetComponent(typeof(RendezvousV2Component)));
                InstallationEnvironment.UserPrefs.OptionalComponentRendezvousV2 = true;
            }
            if (InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<CtxBackupComponent>()) && !CoreUtilities.IsAppServerClientCapable)
            {
                Components.Add(Manager.GetComponent(typeof(CtxBackupComponent)));
                InstallationEnvironment.UserPrefs.OptionalComponentCtxBackup = true;
            }
            // The registration tool is added when it was named with /includeadditional or when any
            // version is installed. Unlike the others it sets no UserPrefs flag, and nothing in
            // this method removes it first.
            if(InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<WebSocketVdaRegistrationToolComponent>()) || InstallationEnvironment.Manager.GetComponent(typeof(WebSocketVdaRegistrationToolComponent)).AVersionIsInstalled)
            {
                Components.Add(Manager.GetComponent(typeof(WebSocketVdaRegistrationToolComponent)));
            }
        }
    }
}
