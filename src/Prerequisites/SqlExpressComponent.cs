/*
 * Installs SQL Server Express as a prerequisite by running its bundled setup program with a fixed
 * unattended command line. It skips setup when WMI already shows some SQL Server version or the
 * user preferences opt out. Install resolves the setup path and, when running from the network
 * with the .NET 4.8 component present, first copies the setup folder to a temp directory. It runs
 * setup synchronously, parsing its output into a percentage through ActionsForProgress, then maps
 * the exit code to success, a recorded reboot or a MetaInstallerException. The cached detection
 * result is cleared after every install attempt, so the next check queries WMI again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Prerequisites
{
    public sealed class SqlExpressComponent : InstallableComponent
    {
        /// <summary>
        /// Fixed setup switches. The quiet-mode switch is left out here because Install appends /QS
        /// or /Q based on ShowUI. The patch source .\Patches is passed unresolved, as a relative
        /// path.
        /// </summary>
        private const string installationParameters =
            "/INSTANCEID=SqlExpress /INSTANCENAME=SQLExpress /ACTION=INSTALL /FEATURES=SQL " +
            "/HIDECONSOLE /INDICATEPROGRESS /ERRORREPORTING=False " +
            "/SQLSVCSTARTUPTYPE=Automatic /ENABLERANU=True " +
            "/SQLSVCACCOUNT=\"NT Authority\\Network Service\" " +
            "/SQLSYSADMINACCOUNTS=BUILTIN\\Administrators /TCPENABLED=1 " +
            "/BROWSERSVCSTARTUPTYPE=Automatic " +
            "/IACCEPTSQLSERVERLICENSETERMS=True " +
            "/UPDATESOURCE=\".\\Patches\" /UPDATEENABLED=True";


        /// <summary>
        /// Ordered action names that are matched against "Completed Action: &lt;name&gt;," lines in
        /// setup's output; the position of a match sets the progress percentage. Names repeat in
        /// the list. Because the callback searches only from just after the previous match, a
        /// second report of ReadProductXML lands on its later occurrence rather than the first.
        /// Reordering or removing entries changes the percentages reported.
        /// </summary>
        private readonly List<string> ActionsForProgress = new List<string>
                            {
                                "ReadProductXML",
                                "LoadExtensions",
                                "SetGlobalPackageFlags",
                                "LoadPackageDatastoreObjects",
                                "InitializeInputSettingStore",
                                "InitializeRoleService",
                                "ProcessChainerCommandLineArguments",
                                "ProcessMediaChainerConfigFileArguments",
                                "ProcessChainerConfigFileArguments",
                                "ProcessSlipstreamParameters",
                                "SetRoleAndUIModeForExpressMedia",
                                "ValidateChainerSetting",
                                "ProcessFeatureCommandLineArguments",
                                "ProcessMediaFeatureConfigFileArguments",
                                "ProcessFeatureConfigFileArguments",
                                "StartSqmSession",
                                "ValidateSettingsAgainstScenario",
                                "ExecuteBootstrapAfterExtensionsLoaded",
                                "RunDiscoveryAction",
                                "DiscoverClusterData",
                                "RunStandaloneRules",
                                "RunRulesUI",
                                "GatherUserSettings",
                                "Progress",
                                "Close",
                                "ReadProductXML",
                                "LoadExtensions",
                                "SetGlobalPackageFlags",
                                "LoadPackageDatastoreObjects",
                                "InitializeInputSettingStore",
                                "InitializeRoleService",
                                "ProcessChainerCommandLineArguments",
                                "ProcessMediaChainerConfigFileArguments",
                                "ProcessChainerConfigFileArguments",
                                "ProcessSlipstreamParameters",
                                "SetRoleAndUIModeForExpressMedia",
                                "ValidateChainerSetting",
                                "ProcessFeatureCommandLineArguments",
                                "ProcessMediaFeatureConfigFileArguments",
                                "ProcessFeatureConfigFileArguments",
                                "StartSqmSession",
                                "ValidateSettingsAgainstScenario",
                                "ExecuteBootstrapAfterExtensionsLoaded",
                                "SetComponentUpdateScenarioFlags",
                                "InitializeMsiExtension",
                                "ExecuteInitWorkflow",
                                "InstallWizard",
                                "GatherUserSettings",
                                "RegisterRetryHandler",
                                "ExecuteStartUiWorkflow",
                                "NotifyProgressCountDisplay",
                                "ClearCalculatedState",
                                "SetFeatureInstallStateAction",
                                "SetPatchInstallStateAction",
                                "ExpandUserVisibleFeatureAction",
                                "GenerateOrderedDependancyFeatureListAction",
                                "AddInstallModificationModifiersAction",
                                "SetFeatureScenarioAction",
                                "SaveFeatureStateAction",
                                "ExecuteCalculateScenarioWorkflow",
                                "Progress",
                                "InitializeProgressStatus",
                                "ExecuteProgressUiWorkflow",
                                "AddPackageInstallerEnginesAction",
                                "SchedulePackageInstallActionsAction",
                                "ExecuteScheduleActionsWorkflow",
                                "PreMsiTimingConfigAction",
                                "InitializeMsiAction",
                                "Install_WatsonX86_Cpu32_Action",
                                "Install_SqlSupport_Cpu32_Action",
                                "MsiTimingAction",
                                "FinalizeMsiAction",
                                "FixSqlRegistryKey",
                                "PostMsiTimingConfigAction",
                                "ExecuteStandardTimingsWorkflow",
                                "FinalizeProgressStatus",
                                "RebootMessageAction",
                                "CloseUI",
                                "ExecuteCloseWorkflow",
                                "PassPidBackFromComponentUpdate",
                                "ReadProductXML",
                                "LoadExtensions",
                                "SetGlobalPackageFlags",
                                "LoadPackageDatastoreObjects",
                                "InitializeInputSettingStore",
                                "InitializeRoleService",
                                "ProcessChainerCommandLineArguments",
                                "ProcessMediaChainerConfigFileArguments",
                                "ProcessChainerConfigFileArguments",
                                "ProcessSlipstreamParameters",
                                "SetRoleAndUIModeForExpressMedia",
                                "ValidateChainerSetting",
                                "ProcessFeatureCommandLineArguments",
                                "ProcessMediaFeatureConfigFileArguments",
                                "ProcessFeatureConfigFileArguments",
                                "StartSqmSession",
                                "ValidateSettingsAgainstScenario",
                                "ExecuteBootstrapAfterExtensionsLoaded",
                                "SetInstallScenarioFlags",
                                "SetStandardTopLevelScenarioFlags",
                                "InitializeMsiExtension",
                                "InitializeConfigAction",
                                "RunDiscoveryAction",
                                "ExecuteInitWorkflow",
                                "ExecuteInitWorkflow",
                                "SetFeaturesForRole",
                                "SetInstanceNameAndInstanceId",
                                "ExecuteInstanceNameInitWorkflow",
                                "ExpandInstallFeatures",
                                "RunScenarioGlobalRules",
                                "DiscoverClusterData",
                                "ExecuteGlobalRulesWorkflow",
                                "SetRoleDefaultSettings",
                                "ExecuteDefaultRoleSettingsWorkflow",
                                "InstallWizard",
                                "GatherUserSettings",
                                "RegisterRetryHandler",
                                "ExecuteStartUiWorkflow",
                                "ClearCalculatedState",
                                "SetFeatureInstallStateAction",
                                "SetPatchInstallStateAction",
                                "SetFeatureConfigStateAction",
                                "ExpandUserVisibleFeatureAction",
                                "ExpandConfigUserVisibleFeatureAction",
                                "GenerateFeatureRequestForSlipstreamAction",
                                "GenerateConfigFeatureRequestForSlipstreamAction",
                                "GenerateOrderedDependancyFeatureListAction",
                                "SetMultiInstanceTransformAction",
                                "AddInstallModificationModifiersAction",
                                "SetFeatureScenarioAction",
                                "SetFeatureConfigScenarioAction",
                                "SaveFeatureStateAction",
                                "AdjustFeaturesAfterCalculation",
                                "ExecuteCalculateScenarioWorkflow",
                                "ProduceStatusLogs",
                                "FinalCalculateSettings",
                                "ValidateRequiredSettingsForScenario",
                                "ValidateFeatureSettings",
                                "RunFeatureSpecificRules",
                                "ExecuteFeatureRulesWorkflow",
                                "ProduceStatusLogs",
                                "FinalCalculateSettings",
                                "ValidateRequiredSettingsForScenario",
                                "ValidateFeatureSettings",
                                "RunFeatureSpecificConfigRules",
                                "ExecuteFeatureConfigRulesWorkflow",
                                "Progress",
                                "InitializeProgressStatus",
                                "ExecuteProgressUiWorkflow",
                                "AddPackageInstallerEnginesAction",
                                "SchedulePackageInstallActionsAction",
                                "ScheduleUpgradePackageInstallActionsAction",
                                "ScheduleConfigAction",
                                "NotifyProgressCountDisplay",
                                "ExecuteScheduleActionsWorkflow",
                                "SLP_Writer_Dumper_install_getdefaultconfig_Cpu32",
                                "SLP_Browser_Dumper_install_getdefaultconfig_Cpu32",
                                "SQLInstanceID_install_validation_Cpu32",
                                "SLP_SQL_Dumper_install_getdefaultconfig_Cpu32",
                                "SQLDumper_install_getdefaultconfig_Cpu32",
                                "AgentConfigAction_install_GetDefaultConfig_Cpu32",
                                "SQLInstanceID_install_validation2_Cpu32",
                                "SniServerConfigAction_Install_atValidation_Cpu32",
                                "AgentConfigAction_install_Validation_Cpu32",
                                "ValidationTimingConfigAction",
                                "SaveConfigurationFile",
                                "UpdateLicenseFile",
                                "SqlBrowserConfigAction_install_ShutdownNonInstance_Cpu32",
                                "PreMsiTimingConfigAction",
                                "CachePatchPackage",
                                "InitializeMsiAction",
                                "Install_sqlncli_Cpu32_Action",
                                "Install_SqlWriter_Cpu32_Action",
                                "Install_SqlSqmShared_Cpu32_Action",
                                "Install_SqlSupport_KatmaiRTM_Cpu32_Action",
                                "Install_sql_common_core_Cpu32_Action",
                                "Install_sql_engine_core_shared_Cpu32_Action",
                                "Install_sql_common_core_loc_Cpu32_1033_Action",
                                "Install_sql_engine_core_shared_loc_Cpu32_1033_Action",
                                "Install_SqlBrowser_Cpu32_Action",
                                "Install_RsFx_Cpu32_Action",
                                "Install_sql_engine_core_inst_Cpu32_Action",
                                "Install_sql_engine_core_inst_loc_Cpu32_1033_Action",
                                "MsiTimingAction",
                                "FinalizeMsiAction",
                                "FixSqlRegistryKey",
                                "SLP_Writer_Dumper_install_postmsi_Cpu32",
                                "CommonSkuConfig_install_ConfigNonRC_Cpu32",
                                "Slp_Config_Install_Core_WMI_Provider_Cpu32",
                                "Slp_Config_Install_SQLEngine_ADHlpr_Cpu32",
                                "SlpPowershellEngineConfigAction_install_postmsi_Engine_Cpu32",
                                "SqlPowershellConfigAction_install_postmsi_Engine_Cpu32",
                                "Slp_Config_Install_Loc_WMI_Provider_Cpu32_1033",
                                "SLP_Browser_Dumper_install_postmsi_Cpu32",
                                "SqlBrowserConfigAction_install_ConfigNonRC_Cpu32",
                                "SQLInstanceID_install_postmsi_Cpu32",
                                "SqlSkuConfig_install_ConfigNonRC_Cpu32",
                                "CalculateCompleteImageShortcutRemovalAction",
                                "Sql_CompleteImage_PrepareImage_Shortcut_Deletion_CalculateCompleteImageShortcutRemoval_Cpu32",
                                "Sql_CompleteImage_PrepareImage_Shortcut_Deletion_DeleteCompleteImageShortcut_Cpu32",
                                "cluster_group_cluster_config_Cpu32",
                                "cluster_failover_cluster_name_cluster_config_Cpu32",
                                "cluster_disk_cluster_config_Cpu32",
                                "cluster_ip_address_cluster_config_Cpu32",
                                "SqlEngineCreateGroupConfigAction_install_confignonrc_Cpu32",
                                "SqlBrowserStopServiceConfigEngAction_install_ConfigNonRC_Cpu32",
                                "SniServerConfigAction_Install_atConfigNonRC_Cpu32",
                                "SqlBrowserConfigEngAction_install_ConfigNonRC_Cpu32",
                                "SqlEngineDowngradeDLLConfigAction_install_confignonrc_Cpu32",
                                "SqlEngineConfigAction_install_confignonrc_Cpu32",
                                "SLP_SQL_Dumper_install_postmsi_Cpu32",
                                "SQLDumper_install_postmsi_Cpu32",
                                "SQLServerSCP_install_Cpu32",
                                "CalculateAgentStaticSettingsAction",
                                "AgentInstall_AgentInitializeSettings_Cpu32",
                                "CalculateAgentPostMSISettingsAction",
                                "AgentInstall_AgentInitializeRuntimeSettings_Cpu32",
                                "StoreEnableDetermineAgentSecurityFlag",
                                "StoreSupportAndEnableAclServiceSIDFlag",
                                "UnsetEnableAclServiceSIDFlag",
                                "AgentCalculateClusterRepairSecurity",
                                "AgentInstall_AgentCalculateInstallNonRC_Cpu32",
                                "SetAgentIsSharedDriveAvailable",
                                "SetAgentCreateService",
                                "SetAgentServiceStartMode",
                                "CreateAgentService",
                                "SetAgentLocalGroupServiceSIDEnabledSecurityAction",
                                "CreateUserGroup",
                                "AddUserToGroup",
                                "WriteAgentSIDInLocalRegistry",
                                "GetDefaultRegistryValuesAction",
                                "WriteRegistryAction",
                                "AgentRegistryAction",
                                "GetEnginePrincipalFromRegistry",
                                "SetWmiRootNamespaceAgentPermissions",
                                "SetWmiInstanceNamespaceAgentPermissions",
                                "SetAtxcorePermissions",
                                "SetSqagtresPermissions",
                                "SetResourceLoaderPermissions",
                                "SetDbmailEventLogKeyPermissions",
                                "SetAgentInstanceKeyPermissions",
                                "AddAgentUserRights",
                                "CopyPerfCounterDllToSystemDir",
                                "RegisterCounters",
                                "CreateWorkingFolder",
                                "SetAgentWorkingFolderPermission",
                                "SetAgentSetupLogFolderPermission",
                                "AgentShareDriveInstallNonRC",
                                "ExecuteAgentConfiguration",
                                "AgentInstall_AgentInstallNonRC_Cpu32",
                                "ReplConfigAction_install_postmsi_Cpu32",
                                "SlpLegacyDiscovery_install_ConfigRC_Cpu32",
                                "SqlEngineDBStartConfigAction_install_configrc_Cpu32",
                                "AgentScriptConfiguration_install_rc_Cpu32",
                                "RS_RunInstallScriptsAction_Cpu32",
                                "SqlEngineDBStopConfigAction_install_configrc_Cpu32",
                                "SqlBrowserConfigAction_install_Startup_Cpu32",
                                "SqlBrowserConfigEngAction_install_Startup_Cpu32",
                                "SqlEngineConfigAction_install_startup_Cpu32",
                                "StartAgentServiceAction",
                                "AgentInstall_AgentInstallStartup_Cpu32",
                                "PostMsiTimingConfigAction",
                                "ExecuteStandardTimingsWorkflow",
                                "DowntimeTimingConfigAction",
                                "StartupTimingConfigAction",
                                "PreUninstallTimingConfigAction",
                                "UninstallTimingConfigAction",
                                "UpgradeMsiTimingAction",
                                "cluster_group_cluster_finalconfig_Cpu32",
                                "FinalizeTimingConfigAction",
                                "CreateARPRegKeyAction",
                                "RunRefreshDiscoveryAction",
                                "NotifyProgressComplete",
                                "ExecuteExtendedTimingsWorkflow",
                                "ProduceStatusLogs",
                                "FinalizeProgressStatus",
                                "RebootMessageAction",
                                "CloseUI",
                                "ExecuteCloseWorkflow",
                                "ExecuteCompleteWorkflow"
                            };

        /// <summary>
        /// Cached result of IsSqlServerInstalled; null means WMI has not been queried yet. Install
        /// resets it to null in its finally block, so a later read runs the query again.
        /// </summary>
        private bool? _alreadyInstalled;

        /// <summary>
        /// Relative path of the bundled setup program. Install turns it into a full path with
        /// CoreUtilities.GetPrereqFullPath and treats an empty result as missing.
        /// </summary>
        private static string InstallerPath
        {
            get { return @"Support\SQLExpress\setup.exe"; }
        }

        public SqlExpressComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override string Name
        {
            get
            {
                return NonLocalizedResources.ComponentSqlExpress;
            }
        }

        public override bool IsPrerequisite
        {
            get
            {
                return true;  
            }
        }

        public override double InstallCost
        {
            get
            {
                return 227.78076;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return .0088;
            }
        }

        public override double UninstallCost
        {
            get
            {
                // Zero uninstall cost; Remove does nothing for this component.
                return 0;
            }
        }

        /// <summary>
        /// Any SQL Server found by the WMI check counts as an installed version, so this property
        /// and AlreadyInstalled always return the same value.
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get
            {
                return AlreadyInstalled;
            }
        }

        public override bool AlreadyInstalled
        {
            get
            {
                // The first read runs the WMI scan and stores the answer. Later reads reuse it
                // until Install clears the cache.
                if (!_alreadyInstalled.HasValue)
                    _alreadyInstalled = IsSqlServerInstalled();
                return _alreadyInstalled.Value;
            }
        }

        /// <summary>
        /// Runs setup at most once per call. It returns normally on success or on a reboot-required
        /// code, and throws otherwise. Each early return, and each exception this method throws
        /// itself, closes the package event first.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            // The returned handle is passed to every ClosePkgEvent call in this method.
            var gaPkgEvent = Session.Controller.NewPkgEvent("PRQcomEx", "instal-pkex", GetType().Name);
            // Skips setup when any SQL Server version is detected or the user chose not to install
            // SQL Server. Both cases close the event as "preinstalled" with a true flag.
            if (AVersionIsInstalled || !InstallationEnvironment.UserPrefs.InstallSqlServer)
            {
                Session.Controller.ClosePkgEvent(gaPkgEvent, "preinstalled", true);
                return;
            }

            // Resolves the relative InstallerPath; the empty check below is the only validation
            // done on the result.
            var pathToInstaller = CoreUtilities.GetPrereqFullPath(InstallerPath);
            // An empty path means the setup program was not found. The event is closed with a
            // false flag, and a fatal MetaInstallerException with descriptor SourcePathNotFound is
            // thrown.
            if (string.IsNullOrEmpty(pathToInstaller))
            {
                Session.Controller.ClosePkgEvent(gaPkgEvent, "failed path", false);
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Properties.Resources.PathNotFound, pathToInstaller), "SourcePathNotFound");
            }
            // The whole directory containing setup is what gets copied in the network case.
            var dirPath = Path.GetDirectoryName(pathToInstaller);
            // Stays empty unless the network copy happens; the finally block uses that to decide
            // whether there is anything to delete.
            var tempPath = string.Empty;
            // Installer.exe fails to upgrade on encrypted machine with XenDesktopSetup
            //Copy the files to local Temp folder, if sql installation is on sharePath.
            //This is only applicable for sql, so we are doing the copy in this component only.
            if (IsDotNet4Installed() && CoreUtilities.IsMetainstallerRunningFromNetwork())
            {
                // Fixed folder name under the user's temp path, so repeated runs reuse the same
                // location.
                tempPath = Path.Combine(Path.GetTempPath(),
                                        "XenDesktop SQL Installation");

                try
                {
                    // A leftover folder from an earlier run is removed first so the copy starts
                    // from an empty target. A failure to delete it is reported the same way as a
                    // copy failure.
                    if (Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, true);
                    }
                    CoreUtilities.CopyDirectory(dirPath, tempPath, false);
                }
                catch (Exception copyException)
                {
                    // The message combines the exception text with the source and target folders.
                    // It is logged before the event is closed, and the component overload then
                    // makes this class's name the Originator of the fatal exception.
                    var exceptionMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentSqlExpressInstallCopyFail, copyException.Message, dirPath, tempPath);
                    Log.TraceErr(exceptionMessage);
                    Session.Controller.ClosePkgEvent(gaPkgEvent, "failed copy", false);
                    throw new MetaInstallerException(exceptionMessage, this, "Problem copying SQL Server to temporary directory");
                }
                // From here on, setup runs from the temp copy under its original file name.
                pathToInstaller = Path.Combine(tempPath, Path.GetFileName(pathToInstaller));//get the installer path in the new folder
                Log.TraceMsg("Copied SQL Server redistributable to {0}", tempPath);
            }
            // Starts from the fixed switches; each appended switch begins with a space because the
            // base string has no trailing one.
            var installParams = new StringBuilder(installationParameters);

            // now add the msi frontend dialog specific parameters
            if (InstallationEnvironment.UserPrefs.ShowUI)
            {
                // With ShowUI set, the /QS switch is appended.
                installParams.Append(" /QS");
            }
            else
            {
                // Otherwise the fully quiet /Q switch is used.
                installParams.Append(" /Q");
            }

            // This final string is logged, passed to setup and, on a failing exit code, stored as
            // the exception's Parameters.
            string strInstallParams = installParams.ToString();

            Log.TraceMsg("About to install {0} with parameters: {1}",
                NonLocalizedResources.ComponentSqlExpress, strInstallParams);

            int exitCode;
            try
            {
                // Index just past the last matched action. It only grows, so progress never moves
                // backwards during one run.
                int previousProgress = 0; 
                CoreUtilities.OutputCallback logCallback = inStr =>
                    {
                        // Captures the word characters between "Completed Action: " and the next
                        // comma; "Completed Action: RunDiscoveryAction, returned True" yields
                        // RunDiscoveryAction. Lines that do not match are ignored.
                        Match match = Regex.Match(inStr, @"Completed Action: (?<action>\w+),");

                        Group group = match.Groups["action"];
                        if (@group.Success)
                        {
                            // FindIndex starting at previousProgress skips entries already passed.
                            // A start index equal to Count is allowed and returns -1, so once the
                            // last entry has matched no further updates happen.
                            int index = ActionsForProgress.FindIndex(previousProgress, str => str == group.Value);
                            int length = ActionsForProgress.Count;
                            // A name missing from the list, or found only before the current
                            // position, leaves Progress unchanged.
                            if (index != -1)
                            {
                                previousProgress = index + 1;
                                // Integer percentage of the list covered so far. A match on the
                                // first entry gives 100 / Count, rounded down, and a match on the
                                // last entry, ExecuteCompleteWorkflow, gives exactly 100.
                                Progress = (index + 1) * 100 / length;
                            }
                        }
                    };
                // Blocks until setup returns an exit code. The progress parsing above depends on
                // RunProcessSync passing setup's output to logCallback while it waits.
                exitCode = CoreUtilities.RunProcessSync(pathToInstaller, strInstallParams, logCallback);
            }
            catch (Exception ex)
            {
                // A failure to run setup is logged and reported through the event with the
                // exception's hash code. It is then rethrown with a bare throw, which keeps the
                // original stack trace; the finally block runs before the exception leaves the
                // method.
                Log.TraceErr("Failed to execute SQL Express installer, installation failed. {0}", ex.Message);
                Session.Controller.ClosePkgEvent(gaPkgEvent, ex.GetHashCode(), "exception:" + ex.Message);
                throw;
            }
            finally
            {
                // Cleared whether setup succeeded, failed or threw, so the next AlreadyInstalled
                // read queries WMI again against the machine's current state.
                _alreadyInstalled = null;
                //Clean up
                if (!string.IsNullOrEmpty(tempPath))
                {
                    try
                    {
                        // Immediate recursive delete of the temp copy; any failure falls back to
                        // the delayed removal in the catch.
                        Directory.Delete(tempPath, true);
                    }
                    catch (Exception)
                    {
                        //we may end up trying to delete the folder while a child process might got 
                        //fired by SQLExpress setup(previously used directory now get built-in "-Setup/Paths"
                        //from the setup bootstrap during initialization) and holding this folder.
                        //Launch a CMD process to delete this path after sometime so that metainstaller
                        //won't wait until the delete process is over and will have same delete time as earlier.
                        CoreUtilities.RemoveDirectoryRecursiveDelayed(tempPath);
                    }
                }
            }

            // The event is closed with the raw exit code before the code is interpreted, so a
            // failing run is reported here even though its exception is thrown further down.
            Session.Controller.ClosePkgEvent(gaPkgEvent, exitCode, null);
            if (exitCode == 0)
            {
                return; // no problem
            }
            // Exit code 3010 signals that a reboot is needed. The mask also accepts codes whose
            // low 16 bits are 3010: for example, 0x80070BC2 & 0xFFFF = 0x0BC2 = 3010.
            if (exitCode == 3010 || (0xFFFF & exitCode) == 3010)
            {
                // Records an immediate reboot under the component's name, and the install counts
                // as successful.
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, NonLocalizedResources.ComponentSqlExpress);
                return; // reboot needed
            }

            // Any other exit code is a failure; the installer's file name becomes the exception's
            // Originator.
            string msiName = Path.GetFileName(pathToInstaller);

            // The fatal exception carries the full parameter string as Parameters, the exit code
            // as ErrorCode and "Install" as Descriptor.
            throw new MetaInstallerException(
                string.Format(CultureInfo.CurrentCulture, Properties.Resources.ComponentInstallFailed, msiName, exitCode),
                msiName, strInstallParams, exitCode, "Install");
        }

        public override void Remove(InstallationContext context)
        {
            // n/a
        }

        /// <summary>
        /// Declares no dependencies, even though the network-copy decision reads DotNet48Component
        /// through IsDotNet4Installed.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // n/a
        }

        // Determine whether any SQL Server versions are installed
        private static bool IsSqlServerInstalled()
        {
            // Maps each SQL Server WMI management namespace to a product name, which is used only
            // in the log message.
            IDictionary<string, string> dictWmi = new Dictionary<string, string> {
              { @"root\Microsoft\SqlServer\ComputerManagement", "SQL Server 2005" },
              { @"root\Microsoft\SqlServer\ComputerManagement10", "SQL Server 2008" },
              { @"root\Microsoft\SqlServer\ComputerManagement11", "SQL Server 2012" },
              { @"root\Microsoft\SqlServer\ComputerManagement12", "SQL Server 2014" },
              { @"root\Microsoft\SqlServer\ComputerManagement13", "SQL Server 2016" },
              { @"root\Microsoft\SqlServer\ComputerManagement14", "SQL Server 2017" },
              { @"root\Microsoft\SqlServer\ComputerManagement15", "SQL Server 2019" },
              { @"root\Microsoft\SqlServer\ComputerManagement16", "SQL Server 2022" } 
            };
            // Check for instances of SQL Server, going back to SQL Server 2005
            foreach (string ns in dictWmi.Keys)
            {
                // A namespace that is absent or cannot be queried raises ManagementException or
                // COMException. These are swallowed so the loop tries the next namespace; if none
                // returns rows, the method returns false.
                try
                {
                    // Filters on the service type and the SKUNAME property, so each row's
                    // PropertyStrValue holds a SKUNAME value.
                    using (var searcher = new ManagementObjectSearcher(ns, "SELECT * FROM SqlServiceAdvancedProperty WHERE SQLServiceType = '1' AND PropertyName = 'SKUNAME'"))
                    {
                        using (var resultCollection = searcher.Get())
                        {
                            // The first namespace with at least one row ends the search.
                            if (resultCollection.Count > 0)
                            {
                                Log.TraceMsg(dictWmi[ns] + " installed.");
                                // Values are joined with a trailing comma; two rows A and B give
                                // "A,B," in the log.
                                string strFoundServers = "";
                                foreach (ManagementObject resultObj in resultCollection.Cast<ManagementObject>())
                                {
                                    try
                                    {
                                        strFoundServers = strFoundServers + resultObj["PropertyStrValue"].ToString() + ",";
                                    }
                                    finally
                                    {
                                        // Each result object is disposed right after its value is
                                        // read; the using blocks dispose the searcher and the
                                        // collection.
                                        resultObj.Dispose();
                                    }
                                }

                                Log.TraceMsg("Found SQL Servers: {0}", strFoundServers);
                                // Returns true without querying any remaining namespaces.
                                return true;
                            }
                        }
                    }
                }
                catch (ManagementException) { }
                catch (COMException) { }
                catch (DuplicateNameException e)
                {
                    // since namespaces for WMI are hardcoded on this class, we don't expect to get this exception
                    Log.TraceException(e);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads AlreadyInstalled of the DotNet48Component registered with the installation
        /// manager. Install copies setup to temp only when this is true.
        /// </summary>
        private static bool IsDotNet4Installed()
        {
            return InstallationEnvironment.Manager.GetComponent<DotNet48Component>().AlreadyInstalled;
        }
    }
}
