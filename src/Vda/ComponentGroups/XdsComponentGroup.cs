/*
 * Defines the VDA component group: its base component list, the optional components chosen per
 * run, the names users may include or exclude, and its TCP and UDP port lists. The constructor
 * appends names to the shared include and exclude lists in UserPrefs, and InitializeComponents
 * builds the fixed base list. PerformPreOperationInitialization rewrites the optional part of that
 * list from resume state, UI mode, environment mode and what is already installed, writes matching
 * flags back into UserPrefs, and ends with AddIncludeAdditionalComponents. During upgrades
 * PrepareInstall and PostInstall pause ten seconds after the base step.
 */
using System;
using System.Collections.Generic;
using Obrotro;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.VdaComponents.Components;
namespace Obrotro.MetaInstaller.Vda.ComponentGroups
{
	public sealed class XdsComponentGroup : InstallableComponentGroup
	{
		/// <summary>
		/// Port numbers are kept as strings; the TCP and UDP lists below are built from these
		/// constants plus a literal "443".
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
		/// Five TCP ports in this order: 80, 443, 1494, 2598, 8008.
		/// </summary>
		private readonly List<string> _tcpPorts = new List<string>
		{
			XdsComponentGroup.DefaultBrokerAgentPortNumber,
			"443",
			XdsComponentGroup.DefaultIcaPortNumber,
			XdsComponentGroup.DefaultCgpPortNumber,
			XdsComponentGroup.DefaultHTTP5PortNumber
		};

		/// <summary>
		/// Returns the backing list itself rather than a copy, so any change a caller makes through
		/// it is seen by every later reader of this group.
		/// </summary>
		public override IList<string> TcpPorts
		{
			get
			{
				return this._tcpPorts;
			}
		}

		/// <summary>
		/// Three UDP ports: 443, 1494, 2598; 1494 and 2598 appear in both the TCP and UDP lists.
		/// </summary>
		private readonly List<string> _udpPorts = new List<string> ()
		{
			"443",
			XdsComponentGroup.DefaultUdpIcaPortNumber,
			XdsComponentGroup.DefaultUdpCgpPortNumber
		};

		public override IList<string> UdpPorts
		{
			get
			{
				return this._udpPorts;
			}
		}

		public override string CommandLineName
		{
			get
			{
				return "VDA";
			}
		}

		/// <summary>
		/// Registers which component names this group accepts for the include-additional and
		/// exclude options; each entry is the Name of the component the manager returns for that
		/// type.
		/// </summary>
		public XdsComponentGroup(InstallationManager manager) : base(Obrotro.MetaInstaller.Properties.Resources.ComponentGroupXds, Obrotro.MetaInstaller.Properties.Resources.ComponentGroupXds, Obrotro.MetaInstaller.Properties.Resources.ComponentGroupXdsDescription, manager)
		{
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( APPvComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( UpmComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( McsIoComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( VdaUpgradeAgentComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( UplComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( RendezvousV2Component ) ).Name );
			// CtxBackup is offered for inclusion only when IsAppServerClientCapable is false; the
			// same test gates every place below that adds it to the component list.
			if ( !CoreUtilities.IsAppServerClientCapable )
			{
				InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( CtxBackupComponent ) ).Name );
			}
			InstallationEnvironment.UserPrefs.ValidIncludeAdditionalComponentsList.Add ( this.Manager.GetComponent ( typeof ( WebSocketVdaRegistrationToolComponent ) ).Name );

			// Ten of the base components from InitializeComponents may be excluded here; CDF, the
			// ICA and multimedia parts, WmiSdk, DisconnectButton and BrokerAgent are not on this
			// list.
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( Obrotro.MetaInstaller.Components.TelemetryServiceComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( ObrotroBrowserContentRedirectionComponent) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( UpsClient) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( CseComponent) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( MachineManagementProviderComponent) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( DirectorVdaComponent) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( VdaMonitorPluginComponent) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( VdaWMIProxyPluginComponent) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( AuthenticationIdentityAssertionPluginVdaComponent) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof( VdaLogCaptureServiceComponent) ).Name );
			
			// Master-image components, the optional components and AppProtection can be excluded
			// too; unlike the include list, CtxBackup is listed here regardless of platform.
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( MpsComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( CtxHyperVFilterDriver ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( APPvComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( UpmComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( McsIoComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( VdaUpgradeAgentComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( UplComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( RendezvousV2Component ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( CtxBackupComponent ) ).Name );
			InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add ( this.Manager.GetComponent ( typeof ( AppProtectionWs ) ).Name );
		}
		/// <summary>
		/// Builds the fixed base list; optional and environment-specific components are added later
		/// by PerformPreOperationInitialization. The order matters to the reordering there, which
		/// locates Telemetry and CDF by index.
		/// </summary>
		protected override void InitializeComponents()
		{
			this.Components.Add ( this.Manager.GetComponent ( typeof ( Obrotro.MetaInstaller.Components.CDFComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( Obrotro.MetaInstaller.Components.TelemetryServiceComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( IcaManagementWS ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( IcaAppExpWs ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( IcaAudioWs ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( IcaDevicesWs ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( IcaGraphicsWs ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( IcaPrintingWs ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( MultimediaVideoWs ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( WmiSdk ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( DisconnectButtonComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( ObrotroBrowserContentRedirectionComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( UpsClient ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( CseComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( BrokerAgentComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( MachineManagementProviderComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( DirectorVdaComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( VdaMonitorPluginComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( VdaWMIProxyPluginComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( AuthenticationIdentityAssertionPluginVdaComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( VdaLogCaptureServiceComponent ) ) );
			this.Components.Add ( this.Manager.GetComponent ( typeof ( AppProtectionWs ) ) );
		}
		/// <summary>
		/// Runs the base preparation, then during an upgrade blocks the calling thread for 10,000
		/// ms, ten seconds, before returning.
		/// </summary>
		public override void PrepareInstall()
		{
			base.PrepareInstall();
			if ( InstallationEnvironment.Upgrading )
			{
				System.Threading.Thread.Sleep ( 10000 );
			}
		}

		public override void PostInstall ()
		{
			// Post-install happens after all component system changes.
			base.PostInstall();
			// During an upgrade the ICA configuration tool runs in upgrade mode only when
			// UserPrefs marks an HDX MSI upgrade; the ten-second pause that follows applies to
			// every upgrade whether or not the tool ran.
			if ( InstallationEnvironment.Upgrading )
			{
				if ( InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade )
				{
					ConfigUtilities.ExecuteIcaConfigurationTool ( "/ExecutionMode:Upgrade ", false);					
				}			

				System.Threading.Thread.Sleep(10000);
			}
		}
		/// <summary>
		/// Parameterless entry point; behaves as a call that did not come from the environment
		/// page, so the early-return test below can apply.
		/// </summary>
		public override void PerformPreOperationInitialization()
		{
			this.PerformPreOperationInitialization(false);
		}
		public override void PerformPreOperationInitialization(bool environmentPageCall)
		{
			// True only for an upgrade run in quiet UI mode; it keeps such runs out of the
			// master-image branch and sends them to the branch that mirrors installed components.
			bool silentUpgrade = InstallationEnvironment.Upgrading && InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet;
			InstallableComponent ica;
			// Picks the workstation or server ICA management component according to
			// ServerVdaInstallation; only its AVersionIsInstalled is read, in the early-return
			// test.
			if (!IcaManagementWS.ServerVdaInstallation)
			{
				ica = InstallationEnvironment.Manager.GetComponent<IcaManagementWS>();
			}
			else
			{
				ica = InstallationEnvironment.Manager.GetComponent<IcaManagementTS>();
			}
			// Leaves the component list untouched when all of these hold: not called from the
			// environment page, not resuming, UI not quiet, not removing, and no version of the
			// ICA component installed. For example, a fresh interactive install with no ICA
			// component present returns here unless environmentPageCall is true.
			if (!environmentPageCall && !InstallationEnvironment.UserPrefs.InstallationResuming && InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Quiet && InstallationEnvironment.InstallationMode != InstallMode.Remove && !ica.AVersionIsInstalled)
			{
				return;
			}
			// For a CoreHdx domain MSI upgrade, moves the eight ICA, multimedia and WMI components
			// as a block to just after Telemetry, keeping their relative order.
			if (InstallationEnvironment.UserPrefs.CoreHdxDomainMsiUpgrading)
			{
				this.Components.Remove(this.Manager.GetComponent(typeof(IcaManagementWS)));
				this.Components.Remove(this.Manager.GetComponent(typeof(IcaAppExpWs)));
				this.Components.Remove(this.Manager.GetComponent(typeof(IcaAudioWs)));
				this.Components.Remove(this.Manager.GetComponent(typeof(IcaDevicesWs)));
				this.Components.Remove(this.Manager.GetComponent(typeof(IcaGraphicsWs)));
				this.Components.Remove(this.Manager.GetComponent(typeof(IcaPrintingWs)));
				this.Components.Remove(this.Manager.GetComponent(typeof(MultimediaVideoWs)));
				this.Components.Remove(this.Manager.GetComponent(typeof(WmiSdk)));

				// With the list from InitializeComponents, the eight removals leave CDF at 0 and
				// Telemetry at 1, so insertionPoint is 1 and the pre-increment inserts the block
				// at indexes 2 through 9. If Telemetry is missing, CDF's index is used; if CDF is
				// missing as well, -1 becomes 0 and the block goes to the front.
				int insertionPoint = this.Components.IndexOf(this.Manager.GetComponent(typeof(Obrotro.MetaInstaller.Components.TelemetryServiceComponent)));
				if (insertionPoint < 0)
				{
					insertionPoint = this.Components.IndexOf(this.Manager.GetComponent(typeof(Obrotro.MetaInstaller.Components.CDFComponent)));
				}
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(IcaManagementWS)));
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(IcaAppExpWs)));
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(IcaAudioWs)));
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(IcaDevicesWs)));
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(IcaGraphicsWs)));
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(IcaPrintingWs)));
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(MultimediaVideoWs)));
				this.Components.Insert(++insertionPoint, this.Manager.GetComponent(typeof(WmiSdk)));
			}

			// Strips all eight optional components before the branches below decide which to add,
			// so the outcome comes from the current state rather than from an earlier call.
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( APPvComponent ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( UpmComponent ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( McsIoComponent ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( VdaUpgradeAgentComponent ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( UplComponent ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( RendezvousV2Component ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( CtxBackupComponent ) ) );

			// On resume, restores the optional set from the flags saved in UserPrefs without
			// changing those flags.
			if ( InstallationEnvironment.UserPrefs.InstallationResuming )
			{
				if ( InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( APPvComponent ) ) );
				}
				if ( InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmComponent ) ) );
				}
				if ( InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ) );
				}
				if ( InstallationEnvironment.UserPrefs.OptionalComponentMcsIoComponent )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( McsIoComponent ) ) );
				}
				// The upgrade agent is re-added only when no version is installed yet, even if its
				// flag is set.
				if ( InstallationEnvironment.UserPrefs.OptionalComponentVdaUpgradeAgentComponent
					&& !InstallationEnvironment.Manager.GetComponent( typeof( VdaUpgradeAgentComponent )).AVersionIsInstalled)
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( VdaUpgradeAgentComponent ) ) );
				}
				if ( InstallationEnvironment.UserPrefs.OptionalComponentUplComponent )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( UplComponent ) ) );
				}
				if ( InstallationEnvironment.UserPrefs.OptionalComponentRendezvousV2 )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( RendezvousV2Component ) ) );
				}
				if ( InstallationEnvironment.UserPrefs.OptionalComponentCtxBackup && !CoreUtilities.IsAppServerClientCapable )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( CtxBackupComponent ) ) );
				}
			}
			else
			{
				// Full UI adds every optional component, with CtxBackup subject to the platform
				// test, and sets no flags here.
				if ( InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Full )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( APPvComponent ) ) );
					this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmComponent ) ) );
					this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ) );
					this.Components.Add ( this.Manager.GetComponent ( typeof ( McsIoComponent ) ) );
					this.Components.Add ( this.Manager.GetComponent ( typeof ( VdaUpgradeAgentComponent ) ) );
					this.Components.Add ( this.Manager.GetComponent ( typeof ( UplComponent ) ) );
					this.Components.Add ( this.Manager.GetComponent ( typeof ( RendezvousV2Component ) ) );
					if ( !CoreUtilities.IsAppServerClientCapable )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( CtxBackupComponent ) ) );
					}
				}
				else if ( !silentUpgrade && InstallationEnvironment.InstallationMode != InstallMode.Remove )
				{
					// Reached when UI is not Full, the run is not a quiet upgrade and not a
					// removal: only MCS or PVS master images get UpmComponent and its VDA plugin,
					// and their flags are set so later steps see them as chosen.
					if ( InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs || InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
						this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
					}
				}
				else
				{
					// Reached for a quiet upgrade or a removal when UI is not Full: each optional
					// component is kept only if some version is already installed, and its flag is
					// set to true; flags of components not found keep their earlier value.
					if ( InstallationEnvironment.Manager.GetComponent( typeof( APPvComponent ) ).AVersionIsInstalled )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( APPvComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
					}
					if ( InstallationEnvironment.Manager.GetComponent( typeof( UpmComponent ) ).AVersionIsInstalled )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
					}
					if ( InstallationEnvironment.Manager.GetComponent( typeof( UpmVdaPluginComponent ) ).AVersionIsInstalled )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
					}
					// McsIo also counts as present when MpsComponent reports its driver installed.
					if ( InstallationEnvironment.Manager.GetComponent( typeof( McsIoComponent ) ).AVersionIsInstalled || MpsComponent.IsMcsIoDriverInstalled )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( McsIoComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentMcsIoComponent = true;
					}
					// The upgrade agent is added only for a removal; on a quiet upgrade an
					// installed agent stays out of the list, though its flag is still set.
					if ( InstallationEnvironment.Manager.GetComponent ( typeof( VdaUpgradeAgentComponent ) ).AVersionIsInstalled )
					{
						if ( InstallationEnvironment.InstallationMode == InstallMode.Remove )
						{
							this.Components.Add ( this.Manager.GetComponent ( typeof ( VdaUpgradeAgentComponent ) ) );
						}
						InstallationEnvironment.UserPrefs.OptionalComponentVdaUpgradeAgentComponent = true;
					}
					if ( InstallationEnvironment.Manager.GetComponent( typeof( UplComponent ) ).AVersionIsInstalled )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( UplComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentUplComponent = true;
					}
					if ( InstallationEnvironment.Manager.GetComponent ( typeof( RendezvousV2Component ) ).AVersionIsInstalled )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( RendezvousV2Component ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentRendezvousV2 = true;
					}
					if ( !CoreUtilities.IsAppServerClientCapable && InstallationEnvironment.Manager.GetComponent( typeof( CtxBackupComponent ) ).AVersionIsInstalled )
					{
						this.Components.Add ( this.Manager.GetComponent ( typeof ( CtxBackupComponent ) ) );
						InstallationEnvironment.UserPrefs.OptionalComponentCtxBackup = true;
					}
				}
			}
			// Environment-specific components are removed and then re-added by mode:
			// MasterImageMcs gets Mps plus the Hyper-V filter driver when
			// IsInstallableOnThisMachine, MasterImagePvs gets Mps only, and WebSocket gets the
			// token component.
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( MpsComponent ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( CtxHyperVFilterDriver ) ) );
			this.Components.Remove ( this.Manager.GetComponent ( typeof ( WebSocketTokenComponent )));

			if ( InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImageMcs )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( MpsComponent ) ) );
				if ( CtxHyperVFilterDriver.IsInstallableOnThisMachine )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( CtxHyperVFilterDriver ) ) );
				}
			}
			if ( InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.MasterImagePvs )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( MpsComponent ) ) );
			}
			if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.WebSocket)
			{
				this.Components.Add(this.Manager.GetComponent(typeof(WebSocketTokenComponent)));
			}
			// Runs last, so components the user named for inclusion are added on top of whatever
			// the branches above chose.
			AddIncludeAdditionalComponents();
		}


		/// <summary>
		/// Adds each optional component for which the manager's IsComponentInIncludeAdditionalList
		/// returns true and sets its UserPrefs flag, so an explicit include is added on top of the
		/// mode-based choice.
		/// </summary>
		public void AddIncludeAdditionalComponents()
		{
			if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<APPvComponent>() ) )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( APPvComponent ) ) );
				InstallationEnvironment.UserPrefs.OptionalComponentAPPvComponent = true;
			}
			if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<UpmComponent>() ) )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmComponent ) ) );
				InstallationEnvironment.UserPrefs.OptionalComponentUpmComponent = true;
			}
			if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<UpmVdaPluginComponent>() ) )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( UpmVdaPluginComponent ) ) );
				InstallationEnvironment.UserPrefs.OptionalComponentUpmVdaPluginComponent = true;
			}
			if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<McsIoComponent>() ) )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( McsIoComponent ) ) );
				InstallationEnvironment.UserPrefs.OptionalComponentMcsIoComponent = true;
			}
			// UplComponent is taken from the include list only when the environment mode is not
			// Standard.
			if ( InstallationEnvironment.UserPrefs.VdaEnvironmentMode != VdaEnvironment.Standard || InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.WebSocket )
			{
				if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<UplComponent>() ) )
				{
					this.Components.Add ( this.Manager.GetComponent ( typeof ( UplComponent ) ) );
					InstallationEnvironment.UserPrefs.OptionalComponentUplComponent = true;
				}
			}
			if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<VdaUpgradeAgentComponent>() )
				//Don't install what is already there
				&& !InstallationEnvironment.Manager.GetComponent<VdaUpgradeAgentComponent>().AVersionIsInstalled
				)
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( VdaUpgradeAgentComponent ) ) );
				InstallationEnvironment.UserPrefs.OptionalComponentVdaUpgradeAgentComponent = true;
			}
			if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<RendezvousV2Component>() ) )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( RendezvousV2Component ) ) );
				InstallationEnvironment.UserPrefs.OptionalComponentRendezvousV2 = true;
			}
			// CtxBackup needs both the include entry and the platform test.
			if ( InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList( InstallationEnvironment.Manager.GetComponent<CtxBackupComponent>() )
				&& !CoreUtilities.IsAppServerClientCapable )
			{
				this.Components.Add ( this.Manager.GetComponent ( typeof ( CtxBackupComponent ) ) );
				InstallationEnvironment.UserPrefs.OptionalComponentCtxBackup = true;
			}

			// The registration tool is added when named for inclusion or when some version is
			// already installed; unlike the other optional components, no UserPrefs flag is set
			// for it here.
			if (InstallationEnvironment.Manager.IsComponentInIncludeAdditionalList(InstallationEnvironment.Manager.GetComponent<WebSocketVdaRegistrationToolComponent>()) ||
					InstallationEnvironment.Manager.GetComponent(typeof(WebSocketVdaRegistrationToolComponent)).AVersionIsInstalled)
			{
				this.Components.Add(this.Manager.GetComponent(typeof(WebSocketVdaRegistrationToolComponent)));
			}
		}

	}
}
