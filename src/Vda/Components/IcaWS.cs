/*
 * MSI component for the workstation ICA package. It also supplies static helpers that IcaTS calls:
 * bin-folder cleanup, the external remote-management tool run, an old install location lookup and
 * a version check. During an upgrade, CalculateMsiParameters dumps the ICA and broker agent
 * configuration, reads it back from AgentConfigurationFilePath and carries controller names or the
 * farm GUID into user preferences. Install, Remove and Configure follow the same sequence as IcaTS
 * with the WS sub-components. CanInstallOnThisMachine refuses when the installed package is older
 * than 5.0.0.0. InitializeDependencies throws when server VDI is selected and the RDS host role is
 * present, using a cached static check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Xml.Serialization;
using System.Xml.Linq;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class IcaWS : VdaMsiComponent
    {
        /// <summary>
        /// Computed once when the type is initialized from the machine-level windir value. For
        /// example, "C:\Windows" gives "C:\Windows\Temp\AgentConfig.InstalledConfig.log". If the
        /// variable is absent, null concatenates as empty and the path becomes
        /// "\Temp\AgentConfig.InstalledConfig.log". The file is read right after the dump commands
        /// in CalculateMsiParameters.
        /// </summary>
        static readonly String AgentConfigurationFilePath  = Path.Combine( Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine) + @"\Temp", 
                                                            @"AgentConfig.InstalledConfig.log");

        private const string RegKeyInstallLocation = @"SOFTWARE\Obrotro\PortICA\Install";

        private const string RegKeyName = @"Location";
        /// <summary>
        /// Relative path; ConfigureExternalVdaTools combines it with
        /// InstallationEnvironment.CDRoot.
        /// </summary>
        private const string CfgRemoteMgmtAppPath = @"Virtual Desktop Components\ConfigRemoteMgmt.exe";
        /// <summary>
        /// The only argument ConfigureExternalVdaTools ever passes to that tool.
        /// </summary>
        private const string ArgRemoteAssistance = @"/configRA";

        #region Constructors

        public IcaWS(InstallationManager manager) : base(manager)
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The 32-bit code returns the 64-bit one, so both architectures resolve to the same
        /// upgrade code and, through MsiPath32 below, the same x64 MSI.
        /// </summary>
        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{C5CA087F-BA72-41A1-A469-E137ECB54D2E}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\WS\IcaWS_x64.msi"; }
        }

        public override string Name
        {
            get { return Resources.ComponentIcaWs; }
        }

        public override double InstallCost
        {
            get { return 293.688604545454; }
        }

        public override double ConfigureCost
        {
            get { return 8.89538888888889; }
        }

        public override double UninstallCost
        {
            get { return 478.4501; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Same shape as in IcaTS, but without the WMI provider and media stream entries.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Dictionary<string, string>()
                {
                    { "{83155C33-D41D-449A-A720-689A0CA55746}", "PolicyAdminWS" },
                    { "{9F62F192-E0FB-4615-A686-BD79D40E8970}", "ObrotroMMCR-x64" },
                    { "{8B2A71EC-26E8-4479-9FD6-981977A00531}", "ObrotroRadarAgent-x64" },
                };
            }
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // The dump and read-back happen only on upgrade; on a fresh install only the MSI
            // properties below are added.
            if (PerformingUpgrade == true)
            {
                // We want to save out the configuration at this point.
                ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:DumpConfiguration ", false);
                ConfigUtilities.ExecuteBrokerAgentConfigurationTool("/ExecutionMode:DumpConfiguration ");

                // The configuration is parsed from the file path fixed at type initialization, so
                // the dumps above must have written there first.
                ConfigurationData oldConfigurationData = ConfigurationData.ReadFromXmlFile(AgentConfigurationFilePath);

                //Farm controller needs to be set since the /controllers switch are not provided while upgrading VDA
                if (!String.IsNullOrEmpty(oldConfigurationData.ControllerNames) && String.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                {
                    InstallationEnvironment.UserPrefs.ControllerNames = oldConfigurationData.ControllerNames;
                }
                else if (!String.IsNullOrEmpty(oldConfigurationData.FarmGuid))
                {
                    InstallationEnvironment.UserPrefs.FarmGuid = oldConfigurationData.FarmGuid;
                }
            }

            // REMOTEPC is set only for the Desktop environment mode on a machine that is not
            // virtual.
            if (InstallationEnvironment.UserPrefs.VdaEnvironmentMode == VdaEnvironment.Desktop &&
                !InstallationEnvironment.UserPrefs.IsVirtualMachine)
            {
                msiParams.Append("REMOTEPC", "1");
            }

            if (InstallationEnvironment.UserPrefs.AllowClientHostedAppsUrl)
            {
                msiParams.Append("ALLOW_CLIENTHOSTEDAPPSURL", "1");
            }
        }

        /// <summary>
        /// Same flow as IcaTS.Install with the WS sub-components, except that no legacy products
        /// are removed up front.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            if (!this.AVersionIsInstalled)
            {
                // Upgrades need to keep PICA and the ICAService alive till 
                // the product msi upgrade is done. Installation however should
                // kill off whatever bin dlls might exist.
                ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:CleanUp ", false);

                base.Install(context);
                return;
            }

            // The configuration is dumped before the sub-components and this package are removed,
            // while the old installation is still intact.
            ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:DumpConfiguration ", false);

            if (Manager.GetComponent(typeof(IcaAppExpWs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaAppExpWs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaAudioWs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaAudioWs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaDevicesWs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaDevicesWs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(IcaPrintingWs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(IcaPrintingWs)).Remove(context);
            }

            if (Manager.GetComponent(typeof(MultimediaVideoWs)).AVersionIsInstalled)
            {
                Manager.GetComponent(typeof(MultimediaVideoWs)).Remove(context);
            }

            // Upgrade to a new ICA installation
            this.Remove(context);

            // After uninstallation, we cannot send any signal to ICAService as it
            // will be stopped at this point. However, the pica.exe is still alive with
            // old bins locked in memory. This command informs pica to unlock old bins.
            ConfigUtilities.ExecuteIcaConfigurationTool(@"/ExecutionMode:PreCleanUp ", false);

            // This is the first TS installation in the upgrade path, record a reboot even so the rest of the components know
            context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
            // Set after the immediate reboot event so later components see an HDX MSI upgrade.
            InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = true;
        }

        /// <summary>
        /// Services are stopped before the MSI removal so files are not in use; afterwards both
        /// Program Files HDX folders are deleted, either now or delayed.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            this.PrepareUpgrade();
            base.Remove(context);
            CleanupBinDirecotry(Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro\HDX"));
            CleanupBinDirecotry(Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Obrotro\HDX"));
        }

        public override bool IsReconfigurable()
        {
            return true;
        }

        protected override string SpecialInstallDirectoryOverride
        {
            get
            {
                return Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro");
            }
        }

        /// <summary>
        /// Same argument building as IcaTS.Configure: all four switches are always sent as TRUE or
        /// FALSE. The AddAuthenticatedUsersToRemoteDesktopUserGroup switch is not sent here.
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for IcaWS.");
            string args = "/ExecutionMode:configure ";
            
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                args += "/ENABLE_FIREWALL_PORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_FIREWALL_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureUdpPorts)
            {
                args += "/ENABLE_REAL_TIME_TRANSPORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_REAL_TIME_TRANSPORT:FALSE ";
            }
            if (InstallationEnvironment.UserPrefs.ConfigureHdxUdpPorts)
            {
                args += "/ENABLE_HDX_UDP_PORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_HDX_UDP_PORT:FALSE ";
            }

            if (InstallationEnvironment.UserPrefs.ConfigureScreenSharingPorts)
            {
                args += "/ENABLE_SS_PORT:TRUE ";
            }
            else
            {
                args += "/ENABLE_SS_PORT:FALSE ";
            }

            ConfigUtilities.ExecuteIcaConfigurationTool(args, true);

            // Only Install runs the external tools and Reconfigure only records a lazy reboot; any
            // other mode goes straight to base.Configure.
            switch (InstallationEnvironment.InstallationMode)
            {
                case InstallMode.Install:

                    // Start MRemote management and thinwire services
                    bool serviceSetupErr = ConfigureExternalVdaTools();
                    if (serviceSetupErr)
                    {
                        throw new MetaInstallerException("VDA Configuration failed", false);
                    }

                    break;

                case InstallMode.Reconfigure:
                    context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                    break;
            }

            // Go back to default functionality for the rest of the configuration
            base.Configure(context);
        }

        /// <summary>
        /// True only on a VDA server OS when the user did not choose server VDI.
        /// </summary>
        public static bool ServerVdaInstallation 
        {
            get  { return CoreUtilities.IsVdaServerOS && !InstallationEnvironment.UserPrefs.IsServerVdi; }
        }

        /// <summary>
        /// Adds one condition to the base check: an installed package with this upgrade code must
        /// not be older than 5.0.0.0.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && !IsVdaOlderThanVersion5;
        }

        /// <summary>
        /// Returns true to signal an error, not success. When ConfigureRemoteAssistance is off it
        /// runs nothing and returns false. A non-zero exit code is logged and reported through the
        /// return value, while any exception is logged and rethrown unchanged.
        /// </summary>
        public static bool ConfigureExternalVdaTools()
        {
            bool isErrorConfiguringExternalTools = false;
            try
            {
                if (InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance)
                {
                    Log.TraceMsg("Starting Windows Remote Management Configurations...");

                    string configMgmtArgs = null;
                    // configMgmtArgs starts as null, and null += string yields just "/configRA".
                    if (InstallationEnvironment.UserPrefs.ConfigureRemoteAssistance)
                    {
                        configMgmtArgs += ArgRemoteAssistance;
                    }

                    // The tool path is CDRoot combined with the relative path constant; the call
                    // waits for the exit code, and 0 is treated as success.
                    int exitCode = CoreUtilities.RunProcessSync(Path.Combine(InstallationEnvironment.CDRoot, CfgRemoteMgmtAppPath), configMgmtArgs, true, null, ProcessWindowStyle.Hidden);
                    if (exitCode != 0)
                    {
                        Log.TraceErr("Error configuring Remote Assistance and/or WinRM, continuing setup");
                        isErrorConfiguringExternalTools = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("VDA Configure() failed: {0}", e.ToString());
                throw;
            }

            return isErrorConfiguringExternalTools;
        }

        /// <summary>
        /// Does nothing when the folder is absent. Otherwise it tries an immediate recursive delete
        /// and, on any exception (for example a locked file), hands the folder to
        /// RemoveDirectoryRecursiveDelayed instead of failing.
        /// </summary>
        public static void CleanupBinDirecotry(string pathToClean)
        {
            if (Directory.Exists(pathToClean))
            {
                try
                {
                    Log.TraceMsg("Deleting Ica files from '" + pathToClean + "'");
                    Directory.Delete(pathToClean, true);
                }
                catch (Exception)
                {
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(pathToClean);
                }
            }
        }

        /// <summary>
        /// Duplicate of IcaTS.OldInstallLocation. It strips every case-sensitive "\ICAService" from
        /// the registry value and returns null on a null or empty value or on any exception.
        /// </summary>
        public static string OldInstallLocation
        {
            get
            {
                try
                {
                    Log.TraceMsg("OldInstallLocation: Searching for existing VDA installs...");
                    string location = null;
                    string oldInstallDir = (string)RegistryUtilities.GetRegValue(RegKeyInstallLocation, RegKeyName);
                    if (!string.IsNullOrEmpty(oldInstallDir))
                    {
                        location = oldInstallDir.Replace("\\ICAService", string.Empty);
                        Log.TraceMsg("OldInstallLocation: Install Directory is {0}", location);
                    }

                    return location;
                }
                catch (Exception e)
                {
                    Log.TraceMsg("OldInstallLocation: Search for old VDA install location failed with exception {0}", e.Message);
                    return null;
                }
            }
        }

        //Check if Installed Component Version < 5
        public static bool IsVdaOlderThanVersion5
        {
            get
            {
                // The upgrade code checked here is the same as UpgradeCode64 of this component.
                return IsInstalledComponentVersionOlder("{C5CA087F-BA72-41A1-A469-E137ECB54D2E}", "5.0.0.0");
            }
        }
        private static bool IsInstalledComponentVersionOlder(string icaUpgradeCode, string version)
        {
            MsiVersion productVersion;
            if (Msi.IsUpgradeCodeInstalled(icaUpgradeCode, MsiVersion.Min, MsiVersion.Max, out productVersion))
            {
                return productVersion < MsiVersion.FromString(version);
            }

            return false;
        }

        /// <summary>
        /// Static cache shared by all instances, where null means not yet checked. If the check
        /// throws, the field stays null and the next call tries again.
        /// </summary>
        private static bool? _isRdsHostInstalled;
        private static bool IsRdsHostInstalled()
        {
            if (_isRdsHostInstalled.HasValue)
            {
                return _isRdsHostInstalled.Value;
            }

            try
            {
                // Without DISM the result is false; with DISM, only a server OS at or above
                // Windows Server 2008 R2 (by enum ordinal) queries the Remote-Desktop-Services
                // feature.
                if (CoreUtilities.IsDismAvailable())
                {
                    if (InstallationEnvironment.IsServerOS && 
                        (int)InstallationEnvironment.OSVersion >= (int)OS.WindowsServer2008R2)
                    {
                        List<String> roleList = new List<string>() { @"Remote-Desktop-Services" };
                        _isRdsHostInstalled = CoreUtilities.DetectInstalledFeatures(roleList);
                    }
                    else
                    {
                        _isRdsHostInstalled = false;    // RDSH roles only supported on Windows Server OS.
                    }
                }
                else
                {
                    _isRdsHostInstalled = false;    // Older OS versions.
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Error checking if Windows Remote Desktop Service Roles are installed. {0}", e.Message);
                throw;
            }

            return _isRdsHostInstalled.Value;
        }


        /// <summary>
        /// Stops a longer service list than IcaTS.PrepareUpgrade, including PorticaService,
        /// CtxFlashSvc and the smart card services, in this fixed order.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // Stop all ICA services to allow a smooth upgrade
            CoreUtilities.StopService("BrokerAgent");
            CoreUtilities.StopService("Obrotro EUEM");
            CoreUtilities.StopService("Obrotro Encryption Service");
            CoreUtilities.StopService("ObrotroRDR");
            CoreUtilities.StopService("CtxAudioSrv");
            CoreUtilities.StopService("CtxBrowserSvc");
            CoreUtilities.StopService("CtxFlashSvc");
            CoreUtilities.StopService("CtxHdxWebSocketService");
            CoreUtilities.StopService("CtxMultiTouchSvc");
            CoreUtilities.StopService("CtxNsapSvc");
            CoreUtilities.StopService("CtxPortFwdSvc");
            CoreUtilities.StopService("PicaDvcControllerSvc");
            CoreUtilities.StopService("MRVCSvc");
            CoreUtilities.StopService("CtxSensVcSvc"); // not present
            CoreUtilities.StopService("cpsvc");
            CoreUtilities.StopService("CtxSCardCertPropSvc");
            CoreUtilities.StopService("CtxSCardRemovalPolicySvc");
            CoreUtilities.StopService("CtxSmartCardSvc");
            CoreUtilities.StopService("PorticaService");
        }

        /// <summary>
        /// .NET 4.8 and both VC runtimes are always dependencies. For server VDI the RDS host check
        /// runs first, so setup stops with an InvalidPlatform exception before Desktop Experience
        /// or Remote Assistance are added.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));

            if (InstallationEnvironment.UserPrefs.IsServerVdi)
            {
                //VDA installation is not supported on RDSH Checker for upgrades.
                if (IsRdsHostInstalled())
                {
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.WarningRDSHInstalled), "InvalidPlatform");
                }

                // Same ordinal comparison of the OS enum as in IcaTS, so it depends on the order
                // of the enum members.
                if ((int)InstallationEnvironment.OSVersion < (int)OS.WindowsServer2012R2)
                {
                    Dependencies.Add(Manager.GetComponent(typeof(DesktopExperienceComponent)));
                }

                Dependencies.Add(Manager.GetComponent(typeof(RemoteAssistanceComponent)));
            }
        }

        protected override Boolean UseInstallDir
        {
            get
            {
                return true;
            }
        }

        #endregion Methods
    }
}
