/*
 * Runs the pre-upgrade site checks: it locates the EnvTest and Configuration PowerShell snap-in
 * DLLs through the registry and starts the site services. It queries site properties, controllers,
 * the SQL version and cloud feature settings in short-lived PowerShell sessions, then submits a
 * filtered set of environment tests and polls them until they finish. State is held in static
 * fields, so module paths, the controller version, the controller list and the preliminary test-id
 * list persist across calls. Module paths must be resolved before scripts are built.
 * GetControllerSrcVersion must run before GetAllEnvironmentTests, because it adjusts the ids that
 * filter uses. ProcessResults then tallies, annotates and pads the results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Server;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Wrapper for commands we use to invoke the EnvTest PowerShell module
    /// </summary>
    public static class EnvTestHelper
    {
        #region Environment Test Variables

        /// <summary>
        /// Cached install directory of the EnvTest snap-in, kept without a trailing backslash. Once
        /// GetEnvTestModulePath has set it, the registry is not read again for the life of the
        /// process.
        /// </summary>
        private static string _envTestInstallPath;
        /// <summary>
        /// Cached install directory of the Configuration snap-in, with the same role as
        /// _envTestInstallPath. GetConfigTestModulePath fills it.
        /// </summary>
        private static string _configInstallPath;
        /// <summary>
        /// Full path of the EnvTest snap-in DLL that CreateEnvTestScript imports. It stays null
        /// until GetEnvTestModulePath has run, so every EnvTest script depends on that call coming
        /// first.
        /// </summary>
        private static string _envTestModulePath;
        /// <summary>
        /// Full DLL path imported by CreateConfigTestScript. GetSiteProperty, GetSiteUpgradeStatus
        /// and ConfigureSiteSADate rely on GetConfigTestModulePath having set it.
        /// </summary>
        private static string _configModulePath;
        /// <summary>
        /// Executable path read from the broker registry key's ConfigTool value.
        /// GetControllerSrcVersion reads the file version of this executable.
        /// </summary>
        private static string _brokerService;
        /// <summary>
        /// Site identifier last fetched through GetSiteId and exposed by SiteGuid.
        /// UpdateControllerInfo also resets it at the start of each call.
        /// </summary>
        private static string _siteGuid;
        private static string _siteProductEdition;
        private static string _siteProductCode;
        /// <summary>
        /// Caches the broker file version. While this holds a non-empty value,
        /// GetControllerSrcVersion skips all its work, including the changes to the preliminary
        /// test list.
        /// </summary>
        private static string _controllerVersion;
        /// <summary>
        /// Number of controller objects returned by Get-BrokerController. CheckTaskAndUpdate and
        /// ProcessResults compare it with the component count of ServiceInstance-scope results to
        /// spot controllers a test never reached.
        /// </summary>
        private static int _controllerCount;

        /// <summary>
        /// Tallies published through the properties below. ProcessResults sets the failed, success,
        /// not-run and warning counts, and RunAllEnvironmentTests sets the total.
        /// </summary>
        private static int _totalTestCount;
        private static int _failedTestCount;
        private static int _successTestCount;
        private static int _notRunTestCount;
        private static int _warnTestCount;

        #endregion   

        #region Environment Test Constants

        /// <summary>
        /// Status strings compared with the Status value returned by Get-EnvTestTask. The polling
        /// loop in RunAllEnvironmentTests stops only on Finished or Cancelled.
        /// </summary>
        private const string TaskStatusCancelled = "Cancelled";
        private const string TaskStatusCancelling = "Cancelling";
        private const string TaskStatusFinished = "Finished";
        private const string MinimumDBVersionSupported = "13.0.0.0";
        private const string MinimumDBVersionSupportedForIndependentMonitor = "15.0.0.0";
        /// <summary>
        /// Property names looked up on the first Get-ConfigSite output object by GetSiteProperty.
        /// The name match is exact and case-sensitive.
        /// </summary>
        private const string GetConfigSiteCmdlet = "Get-ConfigSite";
        private const string SiteId = "SiteId";
        private const string SiteProductCode = "ProductCode";
        private const string SiteProductEdition = "ProductEdition";
        /// <summary>
        /// Registry path under HKLM whose subkey names are LocalDB version numbers such as 13.0 or
        /// 15.0. IsSqlLocalDBVersionSupported scans these subkeys.
        /// </summary>
        private const string MsLocalDbInstalledVersionsKey = @"SOFTWARE\Microsoft\Microsoft SQL Server Local DB\Installed Versions";

        /// <summary>
        /// Test ids that must all be defined on the site before tests run. GetAllEnvironmentTests
        /// keeps only definitions whose TestId is in this list, and RunAllEnvironmentTests refuses
        /// to continue when the counts differ. The list is mutable: GetControllerSrcVersion appends
        /// to it and rewrites its casing according to the broker version, so its final contents
        /// depend on that call having run first.
        /// </summary>
        private static List<string> PreliminarySiteTestIds = new List<string>
        {
            "AdIdentity_PeersConnectivity",
            "Broker_PeersConnectivity",
            "Host_PeersConnectivity",
            "Monitor_PeersConnectivity",
            "Broker_CoreServiceConnectivity",
            "Monitor_CheckBrokerConnection",
            "AdIdentity_CheckBootstrapState",
            "Broker_CheckBootstrapState",
            "ConfigurationLogging_CheckBootstrapState",
            "Configuration_CheckBootstrapState",
            "DelegatedAdmin_CheckBootstrapState",
            "EnvTest_CheckBootstrapState",
            "Host_CheckBootstrapState",
            "MachineCreation_CheckBootstrapState",
            "Monitor_CheckBootstrapState",
            "Storefront_CheckBootstrapState",
            "AdIdentity_ValidateStoredCsServiceInstances",
            "Broker_ValidateStoredCsServiceInstances",
            "Configuration_ValidateStoredCsServiceInstances",
            "ConfigurationLogging_ValidateStoredCsServiceInstances",
            "DelegatedAdmin_ValidateStoredCsServiceInstances",
            "EnvTest_ValidateStoredCsServiceInstances",
            "Host_ValidateStoredCsServiceInstances",
            "MachineCreation_ValidateStoredCsServiceInstances",
            "Monitor_ValidateStoredCsServiceInstances",
            "Storefront_ValidateStoredCsServiceInstances",
            "AdIdentity_RegisteredWithConfigurationService",
            "Broker_RegisteredWithConfigurationService",
            "Configuration_RegisteredWithConfigurationService",
            "ConfigurationLogging_RegisteredWithConfigurationService",
            "DelegatedAdmin_RegisteredWithConfigurationService",
            "EnvTest_RegisteredWithConfigurationService",
            "Host_RegisteredWithConfigurationService",
            "MachineCreation_RegisteredWithConfigurationService",
            "Monitor_RegisteredWithConfigurationService",
            "Storefront_RegisteredWithConfigurationService",
            "AdIdentity_SchemaNotModified",
            "Broker_SchemaNotModified",
            "Configuration_SchemaNotModified",
            "ConfigurationLogging_SchemaNotModified",
            "DelegatedAdmin_SchemaNotModified",
            "EnvTest_SchemaNotModified",
            "Host_SchemaNotModified",
            "MachineCreation_SchemaNotModified",
            "Monitor_SchemaNotModified",
            "Storefront_SchemaNotModified",
            "ADIdentity_IdentityPool_ValidateOU",
            "ADIdentity_IdentityPool_ValidatePoolForProvisioning",
            "ConfigurationLogging_LoggingDbConnection",
            "ConfigurationLogging_MachineSidResolution",
            "ConfigurationLogging_UserSidResolution",
            "Broker_SqlServerVersion"
        };

        /// <summary>
        /// Windows service names that AllFmaServicesAreRunning starts and then waits for, in this
        /// order. A name that does not exist on the machine is logged and skipped rather than
        /// treated as a failure.
        /// </summary>
        private static readonly string[] FmaServices =
        {
            "ObrotroADIdentityService",
            "ObrotroAnalytics",
            "ObrotroAppLibrary",
            "ObrotroBrokerService",
            "ObrotroConfigurationLogging",
            "ObrotroConfigurationService",
            "ObrotroDelegatedAdmin",
            "ObrotroEnvTest",
            "ObrotroHostService",
            "ObrotroMachineCreationService",
            "ObrotroMonitor",
            "ObrotroOrchestration",
            "ObrotroStorefront",
            "ObrotroTrust",
            "ObrotroVdaUpdateService"
        };

        /// <summary>
        /// DNS names of the site's controllers, filled by UpdateControllerInfo. ProcessResults uses
        /// them to find controllers on which a ServiceInstance-scope test produced no component.
        /// </summary>
        private static List<string> Controllers = new List<string>();
        #endregion

        #region Properties

        /// <summary>
        /// RunAllEnvironmentTests writes here the number of definitions it submits in one task.
        /// </summary>
        public static int TotalTestCount
        {
            set { _totalTestCount = value; }
            get { return _totalTestCount; }
        }
        /// <summary>
        /// ProcessResults sets this to the number of individual results whose status is Failed.
        /// Because it counts results, it can exceed the number of definitions.
        /// </summary>
        public static int FailedTestCount
        {
            set { _failedTestCount = value; }
            get { return _failedTestCount; }
        }
        /// <summary>
        /// ProcessResults sets this to the number of definitions that have at least one Successful
        /// result, not to the number of successful results.
        /// </summary>
        public static int SuccessTestCount
        {
            set { _successTestCount = value; }
            get { return _successTestCount; }
        }
        /// <summary>
        /// ProcessResults sets this to the number of individual results whose status is NotRun.
        /// </summary>
        public static int NotRunTestCount
        {
            set { _notRunTestCount = value; }
            get { return _notRunTestCount; }
        }
        /// <summary>
        /// ProcessResults sets this to the number of individual results whose status is Warnings.
        /// </summary>
        public static int WarnTestCount
        {
            set { _warnTestCount = value; }
            get { return _warnTestCount; }
        }
        /// <summary>
        /// Backed by the same field that GetSiteId writes, so it holds whichever came last: this
        /// setter or the latest GetSiteId call.
        /// </summary>
        public static string SiteGuid
        {
            set { _siteGuid = value; }
            get { return _siteGuid; }
        }
        public static string ControllerVersion
        {
            set { _controllerVersion = value; }
            get { return _controllerVersion; }
        }
        /// <summary>
        /// Reads the field that UpdateControllerInfo fills. CheckTaskAndUpdate reads this property
        /// when deciding whether a ServiceInstance test covered every controller.
        /// </summary>
        public static int ControllerCount
        {
            set { _controllerCount = value; }
            get { return _controllerCount; }
        }
        #endregion

        #region Common methods

        /// <summary>
        /// Resolves the EnvTest snap-in DLL path. The install directory is read from HKLM only the
        /// first time, and the DLL path is rebuilt on every call. TrimEnd drops any trailing
        /// backslash, so an InstallLocation of C:\Tools\EnvTest\ becomes C:\Tools\EnvTest followed
        /// by one backslash and the DLL name. Throws ItemNotFoundException when the key is absent
        /// or the DLL file does not exist; the cached directory is kept even when the file check
        /// fails.
        /// </summary>
        public static void GetEnvTestModulePath()
        {
            if (_envTestInstallPath == null)
            {
                using (RegistryKey envTestKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\EnvTest\Snapin\v1"))
                {
                    if (envTestKey != null)
                    {
                        // The InstallLocation value is cast to string and trimmed. A key that
                        // exists without this value gives null here, and the call then throws.
                        _envTestInstallPath = ((string) envTestKey.GetValue("InstallLocation")).TrimEnd('\\');
                    }
                    else
                    {
                        throw new ItemNotFoundException("Install path for Env Test not found in the registry.");
                    }
                }
            }
            _envTestModulePath = _envTestInstallPath + @"\Obrotro.EnvTest.PowerShellSnapIn.dll";
            // The existence check runs on every call, even when the directory came from the cache,
            // so a DLL removed after the first call is still reported.
            if (!File.Exists(_envTestModulePath))
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture,
                                                "Tests cannot be executed as PowerShell Module {0} not found.",
                                                _envTestModulePath));
        }

        /// <summary>
        /// Queries the broker for its controllers and records their count and DNS names for the
        /// coverage checks done later. Each attempt opens its own PowerShell session after a
        /// one-second pause. The loop repeats until an attempt yields properties or attempts passes
        /// 5, so at most six attempts are made. Exceptions are logged and swallowed, so the method
        /// does not throw from the query itself.
        /// </summary>
        public static void UpdateControllerInfo()
        {
            _controllerCount = 0;
            int attempts = 0;
            bool controllerCountSuccess = false;
            _siteGuid = "";
            do
            {
                attempts++;
                Thread.Sleep(1000);

                using (var poshRuntime = new PoshRuntime())
                {
                    try
                    {
                        // The registered broker snap-in is piped into Add-PSSnapin so that
                        // Get-BrokerController resolves inside this fresh session. Each controller
                        // comes back as one PSObject.
                        IList<PSObject> result = poshRuntime.ExecuteScript(@"Get-PSSnapin -Registered Obrotro.Broker.Admin.V2  | Add-PSSnapin; Get-BrokerController");

                        if (result != null)
                        {
                            // The count is taken from the raw result before the property check, so
                            // it is updated even on an attempt that is not treated as a success.
                            _controllerCount = result.Count;
                            var propertyInfoCollection = result?.Select(x => x.Properties).ToList();

                            if (propertyInfoCollection != null && propertyInfoCollection.Any())
                            {
                                // Reads each controller's DNSName property value as a string.
                                // ProcessResults later compares these strings with
                                // TestComponentTarget values, so a match depends on both using the
                                // same name form.
                                Controllers = propertyInfoCollection.Select(x => x?["DNSName"]).ToList().Select(y => y.Value).ToList().Select(c => c.ToString()).ToList();
                                controllerCountSuccess = true;
                                Log.TraceMsg("{0} controllers found in the site", Controllers.Count);
                            }
                        }
                    }
                    catch (CmdletInvocationException e)
                    {
                        // All three handlers only log, so a failed attempt simply moves the loop
                        // on to the next try.
                        Log.TraceMsg("Failed to obtain controller count info. CmdletInvocationException Exception : {0}", e.Message);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Log.TraceMsg("Failed to obtain controller count info because user is not authorized to query or run site tests. UnauthorizedAccessException Exception : {0}",
                            e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr(
                            "Failed to obtain controller count info due to an unexpected error. Considering this as permission denied error. Exception : {0}",
                            e.Message);
                    }
                }
            } while (!controllerCountSuccess && attempts <= 5);
            // Publishes through the property setter, which writes the same field, so the final
            // value is the one from the last attempt that returned a result.
            ControllerCount = _controllerCount;
        }

        /// <summary>
        /// Use PowerShell to get a site property from the configuration service
        /// </summary>
        public static string GetSiteProperty(string propertyName)
        {
            // Retry budget. After each failed pass the check compares before decrementing, so the
            // values 5 down to 0 all allow another pass. The method therefore makes six attempts,
            // a second apart, before returning null.
            int triesRemaining = 5;
            string siteProperty = "";
            Log.TraceMsg("Get Site Property {0}", propertyName);
            using (var poshRuntime = new PoshRuntime())
            {
                do
                {
                    try
                    {
                        // Runs Get-ConfigSite with the Configuration module imported. This
                        // requires GetConfigTestModulePath to have set the module path beforehand.
                        // A fresh query is made on each attempt inside the one shared session.
                        IList<PSObject> result = poshRuntime.ExecuteScript(CreateConfigTestScript(GetConfigSiteCmdlet));
                        var siteAttrList = result?.Select(x => x.Properties).ToList();
                        if (siteAttrList != null && siteAttrList.Count != 0)
                        {
                            // Only the first returned object is consulted. Its properties are
                            // traced one by one for diagnosis before the lookup.
                            var outputProperties = siteAttrList[0];
                            if (outputProperties != null)
                            {
                                foreach (var prop in outputProperties)
                                {
                                    Log.TraceMsg("PROP0-ITEM: {0}", prop);
                                }
                            }
                            else
                            {
                                Log.TraceMsg("PROP0: {0}", siteAttrList[0]);
                            }
                            // Takes the value of the first property whose name equals propertyName
                            // exactly and converts it to text. A missing property or a null value
                            // gives null, which triggers another attempt.
                            siteProperty = siteAttrList[0].Where(x => x.Name == propertyName).Select(y => y.Value).FirstOrDefault()?.ToString();

                            if (!string.IsNullOrEmpty(siteProperty))
                            {
                                return siteProperty;
                            }
                        }
                    }
                    catch (CmdletInvocationException e)
                    {
                        // Each handler only logs, so errors and empty answers use up the same
                        // retry budget checked below.
                        Log.TraceMsg("Failed to obtain site info CmdletInvocationException Exception : {0}", e.Message);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Log.TraceMsg("Failed to obtain site info because user is not authorized to query or run site tests. UnauthorizedAccessException Exception : {0}",
                            e.Message);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr(
                            "Failed to obtain site info due to an unexpected error. Considering this as permission denied error. Exception : {0}",
                            e.Message);
                    }
                    if (triesRemaining-- <= 0)
                    {
                        return null;
                    }
                    Thread.Sleep(1000);
                } while (true);
            }
        }

        /// <summary>
        /// Fetches the SiteId property through GetSiteProperty's retry loop and caches it in the
        /// field behind SiteGuid. A null from exhausted retries is cached as well.
        /// </summary>
        public static string GetSiteId()
        {
            _siteGuid = GetSiteProperty(EnvTestHelper.SiteId);
            return _siteGuid;
        }

        /// <summary>
        /// Returns the file version of the broker's configured executable. As a side effect it
        /// extends PreliminarySiteTestIds to match that version. The work runs only while the
        /// cached version is null or empty; after a success, later calls return the cache without
        /// touching the list, so the list changes happen once per process. On any failure the cache
        /// is blanked and returned, so the next call tries again.
        /// </summary>
        public static string GetControllerSrcVersion()
        {
            if (string.IsNullOrEmpty(_controllerVersion))
            {
                using (new PoshRuntime())
                {
                    try
                    {
                        //Find out the installed Site version
                        using (RegistryKey brokerKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Broker\Service"))
                        {
                            if (brokerKey != null)
                            {
                                // ConfigTool holds the full path of the executable whose
                                // FileVersionInfo identifies the installed controller version.
                                _brokerService = (string)brokerKey.GetValue("ConfigTool");
                            }
                            else
                            {
                                throw new ItemNotFoundException("Broker Service executable path not found in the registry.");
                            }
                        }

                        if (!File.Exists(_brokerService))
                            throw new ItemNotFoundException(
                                string.Format(CultureInfo.InvariantCulture,
                                              "BrokerService.exe not found at path {0}.", _brokerService));

                        //Get product version.
                        FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(_brokerService);

                        _controllerVersion = versionInfo.FileVersion;

                        // The thresholds compare only FileMinorPart and apply cumulatively, in
                        // this order. For minor part 8: the Analytics ids are added, then every id
                        // has AdIdentity rewritten to ADIdentity and DbConnection to DBConnection,
                        // then the AppLibrary ids are added. The rename therefore reaches the
                        // Analytics ids but never the AppLibrary ids or any ids added later.
                        if (versionInfo.FileMinorPart >= 6)
                        {
                            PreliminarySiteTestIds.AddRange(new List<string>()
                            { "Analytics_CheckBootstrapState",
                            "Analytics_ValidateStoredCsServiceInstances",
                            "Analytics_RegisteredWithConfigurationService",
                            "Analytics_SchemaNotModified" });
                        }

                        if (versionInfo.FileMinorPart >= 7)
                        {
                            // Select builds a new list and the field is reassigned, so the ids
                            // added above carry over into the renamed list. Replace is
                            // case-sensitive, so entries already spelled ADIdentity stay
                            // unchanged.
                            PreliminarySiteTestIds = PreliminarySiteTestIds.Select(s => s.Replace("AdIdentity", "ADIdentity"))
                                      .Select(t => t.Replace("DbConnection", "DBConnection")).ToList();
                        }

                        if (versionInfo.FileMinorPart >= 8)
                        {
                            PreliminarySiteTestIds.AddRange(new List<string>()
                            { "AppLibrary_PeersConnectivity",
                            "AppLibrary_CheckBootstrapState",
                            "AppLibrary_ValidateStoredCsServiceInstances",
                            "AppLibrary_RegisteredWithConfigurationService",
                            "AppLibrary_SchemaNotModified" });
                        }

                        // Minor part 11 and above adds eight more ids, covering four checks for
                        // each of two further services.
                        if (versionInfo.FileMinorPart >= 11)
                        {
                            PreliminarySiteTestIds.AddRange(new List<string>()
                            { "Orchestration_CheckBootstrapState",
                            "Trust_CheckBootstrapState",
                            "Orchestration_ValidateStoredCsServiceInstances",
                            "Trust_ValidateStoredCsServiceInstances",
                            "Orchestration_RegisteredWithConfigurationService",
                            "Trust_RegisteredWithConfigurationService",
                            "Orchestration_SchemaNotModified",
                            "Trust_SchemaNotModified" });
                        }
                    }
                    catch (CmdletInvocationException e)
                    {
                        // All three handlers blank the cache so the version is retried on the next
                        // call. Additions made to the list before an exception are not undone.
                        _controllerVersion = "";
                        Log.TraceMsg("Failed to obtain site info because user is not authorized to query or run site tests. Exception: {0}",
                            e.Message);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        _controllerVersion = "";
                        Log.TraceMsg("Failed to obtain site info because user is not authorized to query or run site tests. Exception {0}", e.Message);
                    }
                    catch (Exception e)
                    {
                        _controllerVersion = "";
                        Log.TraceErr("Failed to obtain site infodue to an unexpected error. Considering this as permission denied error. Exception : {0}", e.Message);
                    }
                }
            }
            return _controllerVersion;
        }

        /// <summary>
        /// Outcome of a database version check: Success when at or above the minimum, LowerVersion
        /// when below it, and Unknown when the version could not be determined.
        /// </summary>
        public enum DBVersionResult
        {
            Success,
            LowerVersion,
            Unknown
        }

        /// <summary>
        /// Compares the SQL Server version reported through the broker with minDBVersionSupported
        /// and records the check as a package event. The event opens before the query and closes in
        /// the finally block, so it is closed on every path. Its exit code is 0 only for Success,
        /// and its payload is the detected version or the exception message. A detected major
        /// version of 0 counts as undetected and yields Unknown. Query exceptions are logged and
        /// turned into MetaInstallerException.
        /// </summary>
        private static DBVersionResult IsDBVersionSupported(string minDBVersionSupported)
        {
            var minSupportedDBVersion = new Version(minDBVersionSupported);

            // Finds the first installation group that is a broker services group. Its runtime type
            // name becomes the component label on the package event.
            IInstallableComponentGroup firstBrokerServiceComponentGroup = InstallationEnvironment.AvailableInstallationGroups.First(x => x is BrokerServicesComponentGroup);
            string componentInstallType = firstBrokerServiceComponentGroup != null ? firstBrokerServiceComponentGroup.GetType().Name : "Controller";

            // one sample markup for PkgEvent::
            //<ms sync="prechk" comp="Controller" evt="DBVersion" start="a6b8c88a-344f-4b16-915a-9ddfd7eb7181" time="2017-02-01T10:00.708Z" end="0" success="true">02.32.36</ms>
            PkgEvent dbPkgEvent = Session.Controller.NewPkgEvent("DBVersion", "prechk", componentInstallType);
            string success = "";

            // Starts as Unknown so that an exception path closes the event as unsuccessful.
            DBVersionResult dbVersionResult = DBVersionResult.Unknown;

            try
            {
                // get the db version
                Version dbVersion = GetDBVersion();

                if (dbVersion != null)
                {
                    if (dbVersion.Major > 0)
                    {
                        // check the db version
                        if (dbVersion < minSupportedDBVersion)
                        {
                            // The lower-version case is always logged as an error. The
                            // IgnoreDBCheckFailure preference applies only to the undetected
                            // branch below.
                            Log.TraceErr(Resources.SQLDBCheck_Message_LowerVersion);
                            dbVersionResult = DBVersionResult.LowerVersion;
                        }
                        else
                        {
                            dbVersionResult = DBVersionResult.Success;
                        }
                    }
                    else
                    {
                        // The user preference only changes whether the undetected case is logged
                        // as an error or as a plain message. The result is Unknown either way.
                        if (!InstallationEnvironment.UserPrefs.IgnoreDBCheckFailure)
                        {
                            Log.TraceErr(Resources.SQLDBCheck_Message_VersionNotDetected);
                        }
                        else
                        {
                            Log.TraceMsg(Resources.SQLDBCheck_Message_VersionNotDetected);
                        }
                        dbVersionResult = DBVersionResult.Unknown;
                    }
                    success = dbVersion.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr(Resources.SQLDBCheck_Message_VersionNotDetected);
                dbVersionResult = DBVersionResult.Unknown;

                // Matches on the error text to choose a hint for the log. The exception thrown
                // afterwards carries a fixed message, not the original one.
                if (ex.Message.Contains("Insufficient administrative privilege"))
                {
                    Log.TraceErr("Run the Metainstaller with sufficient administrative privileges.");
                }
                else
                {
                    Log.TraceErr("Unknown error occured. Run the Metainstaller again");
                }
                success = ex.Message;
                // The original exception is not attached, so callers see only this fixed message;
                // its details survive only in the log and the event payload.
                throw new MetaInstallerException("Found non terminating error while doing db version check");

            }
            finally
            {
                // Runs after the return value is chosen and also after the throw in the catch
                // block, so the event is never left open.
                Session.Controller.ClosePkgEvent(dbPkgEvent, dbVersionResult != DBVersionResult.Success ? 1 : 0,
                    success, dbVersionResult == DBVersionResult.Success);
            }
            return dbVersionResult;
        }

        /// <summary>
        /// Same check with the higher minimum that applies when the monitor is installed on its
        /// own.
        /// </summary>
        public static DBVersionResult IsDBVersionSupportedForIndependentMonitor()
        {
            Log.TraceMsg("Performing SQL Server Version Check for Independent Monitor");
            return IsDBVersionSupported(MinimumDBVersionSupportedForIndependentMonitor);
        }

        /// <summary>
        /// Using PowerShell to get the SQL DB version from configuration service
        /// </summary>
        /// <returns> Success, if Version meets the minimun supported configuration, otherwise LowerVersion or Unknown </returns>
        /// <exception cref="MetaInstallerException">When non termination error occurs</exception>
        public static DBVersionResult IsDBVersionSupported()
        {
            Log.TraceMsg("Performing SQL Server Version Check");
            return IsDBVersionSupported(MinimumDBVersionSupported);
        }

        public static Version GetDBVersion()
        {
            try
            {
                using (var poshRuntime = new PoshRuntime())
                {
                    // The script emits $sqlV once as pipeline output and again through return, so
                    // the result can hold the value twice. Only the first element is used.
                    string sqlVersionScript = @"Add-PSSnapin -Name Obrotro.EnvTest.Admin.V* 
$db=Get-BrokerDbConnection 
 $res = Test-BrokerDbConnection -DBConnection $db 
 $sqlV= $res.ExtraInfo['Server.Version'] 
$sqlV 
return $sqlV"; // Test-BrokerDbConnection gives both the ProductName and the product version, take the version
                    IList<PSObject> result = poshRuntime.ExecuteScript(sqlVersionScript);

                    // Any recorded non-terminating error with a non-empty FullyQualifiedErrorId
                    // counts here, not just authentication errors. The throw is caught below and
                    // rewrapped.
                    if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Length > 0))
                    {
                        throw new MetaInstallerException("Found non terminating error while doing db version check");
                    }

                    if (result != null && result.Count > 0)
                    {
                        Log.TraceMsg("SQL DB Version Detected = {0}", result[0]);
                        if (result[0] != null && result[0].ToString().Length > 0)
                        {
                            // Version parsing expects two to four dot-separated numeric parts,
                            // such as 15.0.2000.5. Other text throws, and the catch below rewraps
                            // it.
                            return new Version(result[0].ToString());
                        }
                    }
                    // we can't figure out the version return minimum
                    Log.TraceMsg("Got Error or Empty SQL DB version");
                    // Reached when there is no output or the first object is null or empty.
                    // IsDBVersionSupported turns this into Unknown.
                    return new Version("0.0.0.0");
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Exception in detecting SQL DB Version = {0}", ex.Message);
                throw new MetaInstallerException(ex.Message);
            }
        }

        /// <summary>
        /// Checks for presence of full SQL Server LocalDB as opposed to the older Express version
        /// </summary>
        /// <returns>Success: SQL Server LocalDB is supported in this environment, LowerVersion: it isn't</returns>
        public static DBVersionResult IsSqlLocalDBVersionSupported()
        {
            // Scans the LocalDB Installed Versions subkeys under HKLM and reports Success as soon
            // as one parses as a decimal of at least 14. Subkeys 11.0, 13.0 and 15.0 stop at 15.0
            // and succeed; 11.0 and 13.0 alone give LowerVersion. Names are parsed with the
            // invariant culture, so the dot is always the decimal separator. Names that do not
            // parse are logged and skipped.
            Log.TraceMsg("Performing SQL Local DB Version Check");

            // Sentinel below every real version. It stays at -1 unless a qualifying subkey is
            // found, and then the check below fails.
            decimal supportedVersion = -1.0m;

            RegistryKey regKey = null;
            try
            {
                // When the key does not exist, OpenSubKey returns null and the next line throws.
                // The catch logs this and the method ends with LowerVersion.
                regKey = Registry.LocalMachine.OpenSubKey(MsLocalDbInstalledVersionsKey);

                foreach (string rkSubKeyName in regKey.GetSubKeyNames())
                {
                    decimal subkeyVersionDecimal;
                    if (decimal.TryParse(rkSubKeyName, NumberStyles.Number, CultureInfo.InvariantCulture, out subkeyVersionDecimal))
                    {
                        // The first qualifying subkey in enumeration order wins. Only the
                        // comparison with 14 matters, not which version it is.
                        if (subkeyVersionDecimal >= 14m)
                        {
                            supportedVersion = subkeyVersionDecimal;
                            break;
                        }
                    }
                    else
                    {
                        Log.TraceMsg("SQL Local DB check found unexpected subkey of HKLM:{0} called {1} - would not parse as decimal - ignored", MsLocalDbInstalledVersionsKey, rkSubKeyName);
                    }
                }
            }
            catch(Exception e)
            {
                Log.TraceErr("SQL Local DB Check caught exception: {0}", e);
            }
            finally
            {
                // Closes the key on every path, including after an exception during enumeration.
                if (regKey != null) regKey.Close();
            }

            if (supportedVersion >= 14m)
            {
                Log.TraceMsg("SQL Local DB Check successful.");
                return DBVersionResult.Success;
            }

            Log.TraceMsg("SQL Local DB Check failed.");
            return DBVersionResult.LowerVersion;
        }

        /// <summary>
        /// Use PowerShell to get the site product edition from the configuration service
        /// </summary>
        public static string GetSiteProductEdition()
        {
            // Looks up ProductEdition through GetSiteProperty, so it can take six attempts a
            // second apart and returns null if none yields a value. The result is cached in
            // _siteProductEdition.
            _siteProductEdition = GetSiteProperty(SiteProductEdition);
            return _siteProductEdition;
        }

        /// <summary>
        /// Use PowerShell to get the site product code from the configuration service
        /// </summary>
        public static string GetSiteProductCode()
        {
            // Same retry behaviour for ProductCode; the result is cached in _siteProductCode.
            _siteProductCode = GetSiteProperty(SiteProductCode);
            return _siteProductCode;
        }

        /// <summary>
        /// Decides whether a named cloud plug-in feature is enabled for the site. At or above the
        /// Titan product version, it asks Get-ConfigEnabledFeature for that feature and treats a
        /// non-empty first result as enabled. Below that version, it exports the whole feature
        /// table as XML and searches for an element with Code equal to productCode. Under it, it
        /// looks for an element whose Name is the feature, and under that one whose
        /// ForProductEdition is productEdition. Any failure is logged and rethrown as
        /// MetaInstallerException.
        /// </summary>
        private static bool IsPublicCloudProviderEnabledInFeatureTable(string cloudProviderFeature, string productCode, string productEdition)
        {
            try
            {
                Log.TraceMsg("Checking enabled features for Public Cloud Provider configuration");
                // Reads the installed product version of the base component. This decides which
                // script form is used and how its output is read.
                MetaInstallerComponent baseComponent = new InstallationManager(ProductName.Server).GetComponent<MetaInstallerComponent>();
                string featureScript = "";

                if (baseComponent.InstalledProductVersion.Version.CompareTo(ProductVersion.Titan.Version) >= 0)
                {
                    // The feature name is placed inside a single-quoted PowerShell string. The
                    // callers in this class pass fixed names that contain no quotes.
                    featureScript = @"Add-PSSnapin -Name Obrotro.Configuration.Admin.V* 
[string]$featureTable = Get-ConfigEnabledFeature | Where-Object { $_ -eq '" + cloudProviderFeature + @"' }
return $featureTable";
                    Log.TraceMsg("Checking Config Enabled Feature {0}", cloudProviderFeature);
                }
                else
                {
                    featureScript = @"Add-PSSnapin -Name Obrotro.Configuration.Admin.V* 
[string]$featureTable = Export-ConfigFeatureTable 
 return $featureTable";
                    Log.TraceMsg("Checking Feature Table for feature {0}", cloudProviderFeature);
                }

                using (var poshRuntime = new PoshRuntime())
                {
                    IList<PSObject> result = poshRuntime.ExecuteScript(featureScript);

                    // Any non-terminating error with an id aborts the check, and the catch below
                    // rewraps it.
                    if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Length > 0))
                    {
                        throw new MetaInstallerException("Found non terminating error while checking enabled features");
                    }
                    // The version comparison is repeated after the script runs, so the output is
                    // read in the same form that was requested.
                    if (baseComponent.InstalledProductVersion.Version.CompareTo(ProductVersion.Titan.Version) >= 0)
                    {
                        // a non-empty result means the feature is enabled
                        if (result != null && result.Count > 0 && !String.IsNullOrEmpty(result[0].ToString()))
                        {
                            Log.TraceMsg("Found the {0} feature enabled", cloudProviderFeature);
                            return true;
                        }
                    }
                    else
                    {
                        if (result != null && result.Count > 0)
                        {

                            // The exported table arrives as one string. It is loaded as an
                            // XmlDocument, then reparsed from the document element's OuterXml into
                            // an XElement for the LINQ queries below.
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(result[0].BaseObject.ToString());
                            var xEle = XElement.Parse(doc.DocumentElement.OuterXml);

                            // parse Feature Table Xml for PublicCloudProvider 
                            // match product code and installed feature
                            var featureElements = from el in xEle.Descendants() where ((string)el.Attribute("Code") == productCode) select el;
                            // Descendants searches at any depth, so a product element nested
                            // anywhere can match. Every product element with the code is tried
                            // before giving up.
                            foreach (var fl in featureElements)
                            {
                                var cloudProviderFeatureElements = from bl in fl.Descendants() where ((string)bl.Attribute("Name") == cloudProviderFeature) select bl;

                                foreach (var cl in cloudProviderFeatureElements)
                                {
                                    // match ProductEdition for the cloud provider feature
                                    var cloudProviderFeatureStateElements = from nl in cl.Descendants() where ((string)nl.Attribute("ForProductEdition") == productEdition) select nl;
                                    // One element carrying ForProductEdition equal to the edition
                                    // anywhere under the feature is enough. No other attribute or
                                    // content of that element is read.
                                    if (cloudProviderFeatureStateElements != null && cloudProviderFeatureStateElements.Any())
                                    {
                                        Log.TraceMsg("Found the {0} feature enabled in feature table", cloudProviderFeature);
                                        return true;
                                    }
                                    Log.TraceMsg("Could not found product edition {0} match for the feature", productEdition);
                                }
                            }
                        }
                    }
                }
            }
            catch (CmdletInvocationException e)
            {
                Log.TraceErr("CmdLetInvocationException in checking enabled features. Ex: {0}", e.Message);
                throw new MetaInstallerException(e.Message);
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception in checking enabled features. Ex: {0}", e.Message);
                throw new MetaInstallerException(e.Message);
            }
            // Reached when no branch returned true: the feature was not found, or no edition
            // matched.
            return false;
        }

        /// <summary>
        /// Reads the hybrid flag from the license server data on each call. It short-circuits
        /// IsUnsupportedPublicCloudProviderConfigured and most IsBadConnection cases.
        /// </summary>
        private static bool IsHybridLicenseAvailable()
        {
            return InstallationEnvironment.LicenseServerData.IsHybridLicenseAvailable;
        }
        
        /// <summary>
        /// Classifies one hosting connection by its PluginId value. Most public cloud plug-ins
        /// count as bad only when there is no hybrid license and their feature flag is off. VMware
        /// connections count as bad when the first hypervisor address has a host ending in
        /// vmwarevmc.com or gve.goog, regardless of license or flags. Two plug-in ids are always
        /// bad, while Acropolis and unrecognised ids never are. Its only caller reaches it after
        /// finding no hybrid license.
        /// </summary>
        private static bool IsBadConnection(
            PSMemberInfoCollection<PSPropertyInfo> connection,
            bool isAzureEnabled,
            bool isAwsEnabled,
            bool isGcpEnabled,
            bool isIbmEnabled,
            bool isAwsWorkspaceEnabled,
            bool isOciEnabled,
            bool isW365CloudPCPluginEnabled)
        {
            switch(connection["PluginId"].Value.ToString())
            {
                case "AzureRmFactory":
                    // With no hybrid license, the connection is bad exactly when its feature flag
                    // was reported disabled for the site's product code and edition.
                    return !IsHybridLicenseAvailable() && !isAzureEnabled;
                case "AWSMachineManagerFactory":
                    return !IsHybridLicenseAvailable() && !isAwsEnabled;
                case "AmazonManagedCapacityFactory":
                    return !IsHybridLicenseAvailable() && !isAwsWorkspaceEnabled;
                case "W365CloudPCFactory":
                    return !IsHybridLicenseAvailable() && !isW365CloudPCPluginEnabled;
                case "VmwareFactory":
                    // HypervisorAddress is cast to a string array and only its first address is
                    // parsed as a Uri. The suffix test ignores case, so a host ending in
                    // .VMWAREVMC.COM also matches.
                    Uri uri = new Uri(((string[])connection["HypervisorAddress"].Value)[0]);
                    return uri.Host.EndsWith("vmwarevmc.com", StringComparison.CurrentCultureIgnoreCase)
                        || uri.Host.EndsWith("gve.goog", StringComparison.CurrentCultureIgnoreCase);
                case "AzureClassicFactory":
                case "CloudStackMachineManagerFactory":
                    // These two plug-in ids are reported whatever the license or feature flags
                    // say.
                    return true;
                case "GcpPluginFactory":
                    return !IsHybridLicenseAvailable() && !isGcpEnabled;
                case "IBMCloudVPCFactory":
                    return !IsHybridLicenseAvailable() && !isIbmEnabled;
                case "OciPluginFactory":
                    return !IsHybridLicenseAvailable() && !isOciEnabled;
                // This plug-in has no feature flag and depends only on the hybrid license.
                case "AcropolisXIFactory":
                    return !IsHybridLicenseAvailable();
                // Acropolis shares the default branch, so it and any plug-in id not listed here
                // are never reported.
                case "AcropolisFactory":
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true when the site has a hosting connection that its licensing does not cover; a
        /// hybrid license ends the check at once with false. Otherwise it needs the Configuration
        /// module path and the site's product code and edition. It evaluates seven feature flags,
        /// each in its own PowerShell session, lists the connections under XDHyp:\Connections, and
        /// reports every connection IsBadConnection flags. Any exception is rewrapped as
        /// MetaInstallerException.
        /// </summary>
        private static bool IsUnsupportedPublicCloudProviderConfigured()
        {
            try
            {
                Log.TraceMsg("Check Public Cloud Provider configuration");
                if (IsHybridLicenseAvailable())
                {
                    Log.TraceMsg("Hybrid Cloud Provisioning found");
                    return false;
                }
                else
                { 
                    Log.TraceMsg("Hybrid Cloud Provisioning Not found");
                    // Must come before GetSiteProductEdition and GetSiteProductCode, whose
                    // Get-ConfigSite script imports the module from the path set here.
                    GetConfigTestModulePath();
                    // get the product code and product edition from site configuration

                    string productEdition = GetSiteProductEdition();
                    string productCode = GetSiteProductCode();
                    
                    // A missing edition or code, including null after GetSiteProperty's retries
                    // run out, counts as unsupported without any connection being inspected.
                    if (string.IsNullOrEmpty(productEdition) || string.IsNullOrEmpty(productCode))
                    {
                        Log.TraceErr("Found Invalid Product Configuration - ProductEdition='{0}', ProductCode='{1}'", productEdition, productCode);
                        return true;
                    }
                    // check if PublicCloudProvider is enabled
                    bool isAzureEnabled = IsPublicCloudProviderEnabledInFeatureTable("AzureRmPluginEnabled", productCode, productEdition);
                    bool isAwsEnabled = IsPublicCloudProviderEnabledInFeatureTable("AwsPluginEnabled", productCode, productEdition);
                    bool isGcpEnabled = IsPublicCloudProviderEnabledInFeatureTable("GcpPluginEnabled", productCode, productEdition);
                    bool isIbmEnabled = IsPublicCloudProviderEnabledInFeatureTable("IBMCloudPluginEnabled", productCode, productEdition);
                    bool isAwsWorkspaceEnabled = IsPublicCloudProviderEnabledInFeatureTable("AwsWorkspaceCloudPluginEnabled", productCode, productEdition);
                    bool isW365CloudPCPluginEnabled = IsPublicCloudProviderEnabledInFeatureTable("W365CloudPCPluginEnabled", productCode, productEdition);
                    bool isOciEnabled = IsPublicCloudProviderEnabledInFeatureTable("OciPluginEnabled", productCode , productEdition);
                    
                    using (var poshRuntime = new PoshRuntime())
                    {
                        // Listing the XDHyp: drive supplied by the Host snap-in yields one item
                        // per hosting connection. Each item carries PluginId, HypervisorAddress
                        // and HypervisorConnectionName.
                        string hostConnectionsScript = @"Add-PSSnapin -Name Obrotro.Host.Admin.V* 
$hostconnections= ( ls 'XDHyp:\Connections' )
 return $hostconnections";

                        Log.TraceMsg("Checking for host connections");
                        List<PSObject> hostConnections =
                            poshRuntime.ExecuteScript(hostConnectionsScript).ToList();

                        if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Length > 0))
                        {
                            throw new MetaInstallerException("Found non terminating error while checking host connection(s)");
                        }

                        if (hostConnections != null && hostConnections.Count > 0)
                        {
                            Log.TraceMsg("Checking for unsupported host connections");
                            // Each connection's property collection is passed to IsBadConnection.
                            // A connection without a PluginId property throws there and ends in
                            // the outer catch.
                            var unsupportedConnections = hostConnections?
                                .Select(x => x.Properties)
                                .Where(
                                   x => IsBadConnection(
                                            x,
                                            isAzureEnabled,
                                            isAwsEnabled,
                                            isGcpEnabled,
                                            isIbmEnabled,
                                            isAwsWorkspaceEnabled,
                                            isOciEnabled,
                                            isW365CloudPCPluginEnabled)
                                )
                                .ToList();

                            if (unsupportedConnections != null && unsupportedConnections.Any())
                            {
                                // Each offending connection is logged by name through a localized
                                // message before the method returns true.
                                unsupportedConnections.ForEach(x => { Log.TraceErr(string.Format(CultureInfo.InvariantCulture, Resources.UnsupportedHostConnections, x["HypervisorConnectionName"].Value.ToString())); });
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception in checking configuration. Ex: {0}", e.Message);
                throw new MetaInstallerException(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Aggregates site configuration checks; the cloud provider check is the only one called
        /// here. An exception from it is logged and answered with true, so a check that fails to
        /// run is reported as unsupported configuration.
        /// </summary>
        public static bool IsUnsupportedSiteConfigurationPresent()
        {
            try
            {
                bool IsUnsupportedSiteConfigurationPresent = false;

                // Check Unsupported Public Cloud provider configuration
                if (IsUnsupportedPublicCloudProviderConfigured())
                {
                    IsUnsupportedSiteConfigurationPresent = true;
                }
                // Returns false only when the cloud provider check itself returned false.
                return IsUnsupportedSiteConfigurationPresent;
            }
            catch (Exception e)
            {
                Log.TraceErr("Exception in checking site configuration. Ex: {0}", e.Message);
            }
            return true;
        }

        /// <summary>
        /// Prefixes command with an Import-Module of the EnvTest DLL on its own line, so each fresh
        /// PowerShell session loads the module first. The DLL path comes from GetEnvTestModulePath,
        /// which must already have run.
        /// </summary>
        private static string CreateEnvTestScript(string command)
        {
            return string.Format(CultureInfo.InvariantCulture,
                                 "Import-Module -Name '{0}'\n{1}", _envTestModulePath,
                                 command);
        }

        /// <summary>
        /// Configuration counterpart of GetEnvTestModulePath. It caches the install directory from
        /// the v2 snap-in key on first use and rebuilds the DLL path on each call. It throws
        /// ItemNotFoundException when the key or the DLL is missing.
        /// </summary>
        public static void GetConfigTestModulePath()
        {
            if (_configInstallPath == null)
            {
                using (RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Configuration\Snapin\v2"))
                {
                    if (configKey != null)
                    {
                        _configInstallPath = ((string)configKey.GetValue("InstallLocation")).TrimEnd('\\');
                    }
                    else
                    {
                        throw new ItemNotFoundException("Install path for Configuration Service not found in the registry.");
                    }
                }
            }
            _configModulePath = _configInstallPath + @"\Obrotro.Configuration.PowerShellSnapIn.dll";
            if (!File.Exists(_configModulePath))
                throw new ItemNotFoundException(string.Format(CultureInfo.InvariantCulture,
                                                "Tests cannot be executed as PowerShell Module {0} not found.",
                                                _configModulePath));
        }

        /// <summary>
        /// Same form as CreateEnvTestScript, but imports the Configuration DLL set by
        /// GetConfigTestModulePath. GetSiteProperty, GetSiteUpgradeStatus and ConfigureSiteSADate
        /// build their scripts here.
        /// </summary>
        private static string CreateConfigTestScript(string command)
        {
            return string.Format(CultureInfo.InvariantCulture,
                                 "Import-Module -Name '{0}'\n{1}", _configModulePath,
                                 command);
        }

        /// <summary>
        /// Passes 15 as the wait argument to CoreUtilities.IsServiceRunning.
        /// AllFmaServicesAreRunning fills the same argument with its remaining seconds.
        /// </summary>
        public static bool IsEnvTestServiceRunning()
        {
            return CoreUtilities.IsServiceRunning("ObrotroEnvTest", 15);
        }

        /// <summary>
        /// Starts the service without waiting. RunAllEnvironmentTests follows each start call with
        /// its own IsServiceRunning wait.
        /// </summary>
        public static void StartDelegatedAdminService()
        {
            CoreUtilities.StartService("ObrotroDelegatedAdmin");
        }
        public static void StartEnvTestService()
        {
            CoreUtilities.StartService("ObrotroEnvTest");
        }

        public static void StartConfigService()
        {
            CoreUtilities.StartService("ObrotroConfigurationService");
        }

        public static void StopEnvTestService()
        {
            CoreUtilities.StopService("ObrotroEnvTest");
        }

        /// <summary>
        /// Uses PowerShell invocation to determine if the EnvTest service is running and ready
        /// </summary>
        /// <returns>True - Environment Test service is running</returns>
        /// <exception cref="MetaInstallerException"></exception>
        public static bool GetEnvTestServiceStatus()
        {
            using (var poshRuntime = new PoshRuntime())
            {
                IList<PSObject> result = poshRuntime.ExecuteScript(CreateEnvTestScript("Get-EnvTestServiceStatus"));
                // Only a first output object whose text equals OK, ignoring case, counts as ready.
                // This is checked before errors, so a ready reply wins even if errors were also
                // recorded.
                if (result != null && result.Count > 0 && string.Compare(result[0].ToString(), "OK", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
                // Only when the service is not ready does an authentication-forbidden error id
                // become an exception. Any other failure returns false.
                if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                {
                    throw new MetaInstallerException("User authentication error to run site tests");
                }
            }
            return false;
        }

        /// <summary>
        /// Uses PowerShell to get the set of EnvTests available on this site from the EnvTest service
        /// </summary>
        public static IList<TestDefinition> GetAllEnvironmentTests()
        {
            using (var poshRuntime = new PoshRuntime())
            {
                // The leading semicolon separates the command from the Import-Module line. Each
                // returned object is one test definition.
                IList<PSObject> result = poshRuntime.ExecuteScript(CreateEnvTestScript(";Get-EnvTestDefinition"));

                // Authentication errors are checked before the output is read, so a partial output
                // is discarded when access is forbidden.
                if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                {
                    throw new MetaInstallerException("User authentication error to run site tests");
                }

                // Keeps only definitions whose TestId appears in PreliminarySiteTestIds with exact
                // case, which is why GetControllerSrcVersion's renaming must already have
                // happened. A definition without a TestId property throws here.
                var definitions =
                    result?.Select(x => x.Properties)
                        .Where(
                            i =>
                                PreliminarySiteTestIds.Contains(i["TestId"].Value.ToString()))
                        .ToList();

                if (definitions != null && definitions.Count > 0)
                {
                    var envTests = new List<TestDefinition>();

                    // Each property read tolerates a missing property or value and substitutes an
                    // empty string. TestSuiteIds is expected as a string array.
                    definitions.ForEach(x =>
                    {
                        var envTestDefinition = new TestDefinition
                        {
                            TestId = x?["TestId"]?.Value?.ToString() ?? string.Empty,
                            DisplayName =
                                x?["DisplayName"]?.Value?.ToString() ??
                                string.Empty,
                            Description = x?["Description"]?.Value?.ToString() ?? string.Empty,
                            InteractionModel = x?["InteractionModel"]?.Value?.ToString() ?? string.Empty,
                            TargetObjectType = x?["TargetObjectType"]?.Value?.ToString() ?? string.Empty,
                            TestScope = x?["TestScope"]?.Value?.ToString() ?? string.Empty
                        };
                        string[] testSuiteIds = (string[]) x?["TestSuiteIds"]?.Value;
                        var testSuiteList = testSuiteIds?.ToList();
                        if (testSuiteList?.Any() == true)
                        {
                            // Suite ids are copied only when the array is present and non-empty.
                            // Otherwise the definition keeps its default list.
                            envTestDefinition.TestSuitIds.AddRange(testSuiteList);
                        }
                        envTests.Add(envTestDefinition);
                    });
                    return envTests;
                }
            }
            // Returned when the filter leaves nothing or the script produced no output.
            // RunAllEnvironmentTests treats the resulting count mismatch as a service instance
            // issue.
            return new List<TestDefinition>();
        }

        /// <summary>
        /// Start and wait to make sure all needed Fma services have started.  If a Fma Service does not start,
        /// some tests will take a long time to finish.
        /// </summary>
        /// <returns>false if timeout starting services</returns>
        public static bool AllFmaServicesAreRunning()
        {
            bool areRunning = true;

            // Every existing service is asked to start before any of them is waited on, so the
            // waits below overlap with the start-up of the later services.
            foreach (var service in FmaServices)
            {
                if (CoreUtilities.DoesServiceExist(service))
                {
                    CoreUtilities.StartService(service);
                }
                else
                {
                    Log.TraceMsg("Service {0} does not exist", service);
                }
            }

            // The deadline is fixed once here, not per service, so the total wait over all
            // services stays around five minutes. If the first service takes 280 seconds, the
            // second gets at most 20.
            DateTime end = DateTime.UtcNow.AddMinutes(5);
            foreach (var service in FmaServices)
            {
                if (CoreUtilities.DoesServiceExist(service))
                {
                    // The remaining time is truncated to whole seconds, so under one second left
                    // already counts as timed out.
                    int waitSec = (int)(end - DateTime.UtcNow).TotalSeconds;
                    if (waitSec <= 0)
                    {
                        Log.TraceMsg("Timed out waiting for all services to start");
                        areRunning = false;
                        break;
                    }
                    // The first service that is not running within its share of the time ends the
                    // loop with false; later services are not checked.
                    if (!CoreUtilities.IsServiceRunning(service, waitSec))
                    {
                        Log.TraceMsg("Service {0} is not running", service);
                        areRunning = false;
                        break;
                    }
                }
            }
            return areRunning;
        }


        /// <summary>
        /// Uses PowerShell to determine if the site has already been upgraded by looking up the SA date
        /// in the site metadata of the configuration service
        /// </summary>
        public static SiteUpgradeStatus GetSiteUpgradeStatus()
        {
            // Starts from NotUpgraded. Only an explicit "true" in the site metadata moves it to
            // Upgraded; the catch blocks choose the other states.
            SiteUpgradeStatus siteUpgradeStatus = SiteUpgradeStatus.NotUpgraded;
            bool isSiteUpgradedFlag = false;
            // If any site service fails to come up within the shared deadline, the metadata query
            // is not attempted at all.
            if (!AllFmaServicesAreRunning())
            {
                return SiteUpgradeStatus.ServiceNotRunning;
            }
            using (var poshRuntime = new PoshRuntime())
            {
                try
                {
                    // Sets the Configuration DLL path that CreateConfigTestScript needs. A missing
                    // key or DLL throws here, and the general catch classes that as
                    // PermissionDenied.
                    GetConfigTestModulePath();
                    IList<PSObject> result = poshRuntime.ExecuteScript(CreateConfigTestScript("Get-ConfigSite"));
                    // Turned into UnauthorizedAccessException so that the catch below maps it to
                    // PermissionDenied.
                    if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                    {
                        throw new UnauthorizedAccessException("User is not permitted to check site configuration.");
                    }
                    var metainfo = result?.Select(x => x.Properties).ToList();

                    if (metainfo != null && metainfo.Count > 0)
                    {
                        // MetaDataMap is taken from the first output object and cast to a string
                        // dictionary. A value of another runtime type throws InvalidCastException,
                        // which the general catch handles.
                        var metaAttributes = (Dictionary<string,string>) metainfo.Select(x => x?["MetaDataMap"]?.Value).FirstOrDefault();
                        if (metaAttributes != null && metaAttributes.Any())
                        {
                            // The key is the license SA date with dots turned into hyphens, so a
                            // value of the form a.b.c looks up key a-b-c. ConfigureSiteSADate
                            // writes the same key, which is how a previous upgrade is recognised.
                            var cpDate = InstallationEnvironment.LicenseServerData.SADate.Replace('.', '-');
                            string cpUpgraded;
                            if (metaAttributes.TryGetValue(cpDate, out cpUpgraded))
                            {
                                // Any other value, or a missing key, leaves the site NotUpgraded.
                                isSiteUpgradedFlag = string.Equals(cpUpgraded, "true", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                    if (isSiteUpgradedFlag)
                    {
                        siteUpgradeStatus = SiteUpgradeStatus.Upgraded;
                    }
                }
                catch (CmdletInvocationException e)
                {
                    Log.TraceMsg("Failed to obtain site upgrade status. Exception {0}", e.Message);
                    // The error text decides the state. An unconfigured configuration database
                    // gives ServiceInstanceIssue. A client-profile mismatch or a null reference
                    // only records the ignore reason and logs guidance, leaving NotUpgraded.
                    // Anything else is PermissionDenied.
                    if (e.Message.Contains("The operation could not be completed as the database has not been configured for the Obrotro Configuration Service service."))
                    {
                        siteUpgradeStatus = SiteUpgradeStatus.ServiceInstanceIssue;
                    }
                    else if (e.Message.Contains("None of the service instances retrieved from the configuration service match the requested client profile"))
                    {
                        // The ignore reason is recorded on SiteUpgradeController, while the status
                        // returned stays NotUpgraded, so RunAllEnvironmentTests still goes on to
                        // the test branch.
                        SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                        Log.TraceErr("Execution of Get-ConfigSite cmdlet gave exception possibly due to Obrotro service instance registrations not in correct state");
                        Log.TraceErr("The Site tests require service instance registration states of Obrotro services to be in working condition. Issues were detected due to which tests were not executed.");
                        Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                    }
                    else if (e.Message.Contains("Object reference not set to an instance of an object"))
                    {
                        SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                        Log.TraceErr("Execution of Get-ConfigSite cmdlet gave exception and no results. ");
                        Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                    }
                    else
                    {
                        siteUpgradeStatus = SiteUpgradeStatus.PermissionDenied;
                    }
                }
                catch (UnauthorizedAccessException e)
                {
                    Log.TraceMsg("Failed to obtain site upgrade status because user is not authorized to query or run site tests.. Exception {0}", e.Message);
                    siteUpgradeStatus = SiteUpgradeStatus.PermissionDenied;
                }
                catch (Exception ex)
                {
                    // Unexpected failures are also reported as PermissionDenied, which makes
                    // RunAllEnvironmentTests throw UnauthorizedAccessException.
                    Log.TraceException(ex);
                    Log.TraceErr("Failed to obtain site upgrade status due to an unexpected error. Considering this as permission denied error.");
                    siteUpgradeStatus = SiteUpgradeStatus.PermissionDenied;
                }

                Log.TraceMsg("Site Upgrade Status = {0}", siteUpgradeStatus.ToString());

                return siteUpgradeStatus;
            }
        }

        /// <summary>
        /// Marks the site as upgraded for the current SA date by setting the metadata key, the SA
        /// date with hyphens, to 'true'; GetSiteUpgradeStatus later reads this key. It does not
        /// call GetConfigTestModulePath, so the Configuration module path must already be set. Any
        /// exception is logged and gives false.
        /// </summary>
        public static bool ConfigureSiteSADate()
        {
            try
            {
                // The configuration service is started first so that Set-ConfigSiteMetadata has a
                // running service to reach.
                CoreUtilities.StartService("ObrotroConfigurationService");
                using (var poshRuntime = new PoshRuntime())
                {
                    var siteAttribName = InstallationEnvironment.LicenseServerData.SADate.Replace('.', '-');
                    // Single quotes in the key are doubled so that it stays inside the PowerShell
                    // single-quoted literal.
                    poshRuntime.ExecuteScript(CreateConfigTestScript(
                        string.Format(CultureInfo.InvariantCulture,
                            "Set-ConfigSiteMetadata -Name '{0}' -Value 'true'", siteAttribName.Replace("'", "''"))));
                    // Raised inside the try, so an authentication-forbidden error ends in the
                    // catch below and the method returns false instead of throwing.
                    if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                    {
                        throw new UnauthorizedAccessException("User is not permitted to change site configuration.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Failed to update SA date in the site configuration metadata due to an exception.");
                Log.TraceException(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Query the test service periodically and update progress if new tests have completed
        /// </summary>
        /// <param name="taskId">GUID for the test task being monitored</param>
        /// <param name="canceledCallback"></param>
        /// <returns>The current state of the test task, or null if cancelled</returns>
        private static TestTask CheckTaskAndUpdate(string taskId, IsCanceledCallback canceledCallback)
        {
            // Fresh TestTask with no status. It is returned as it is when the query yields no
            // objects.
            var testTask = new TestTask();
            var testResults = new List<TestResult>();
            string status = "";
            int completedTests = 0;
            using (var poshRuntime = new PoshRuntime())
            {
                // Cancellation is polled before the query, after it, before parsing and once per
                // result. The first three return null; a cancel seen per result only skips the
                // remaining results, and the task is still returned.
                var isCancelled = canceledCallback?.Invoke() ?? false;
                if (isCancelled) return null;
                // The task id is quoted as a PowerShell literal, with embedded single quotes
                // doubled.
                IList<PSObject> result = poshRuntime.ExecuteScript(CreateEnvTestScript(String.Format("Get-EnvTestTask -TaskId '{0}'", taskId?.Replace("'", "''"))));
                if (poshRuntime.NonTerminatingErrors.Any(x => x.FullyQualifiedErrorId.Contains("UserAuthenticationForbidden")))
                {
                    // The exception propagates to the polling loop in RunAllEnvironmentTests,
                    // which logs and rethrows it.
                    throw new UnauthorizedAccessException("User is not permitted to change site configuration.");
                }

                isCancelled = canceledCallback?.Invoke() ?? false;
                if (isCancelled) return null;

                var testsList = result?.Select(x => x.Properties).ToList();
                if (testsList != null && testsList.Count > 0)
                {
                    // Only the first output object is read: its TestResults array, its Status
                    // string and its CompletedTests count.
                    var resultValue = (object[])testsList.Select(x => x?["TestResults"]?.Value)
                        .FirstOrDefault();
                    status =
                        (string)
                        testsList.Select(x => x?["Status"]?.Value).FirstOrDefault();
                    // CompletedTests is converted to text and parsed back as an int using the
                    // current culture. A missing value gives 0.
                    completedTests =
                        testsList.Select(x => x?["CompletedTests"]?.Value?.ToString())
                            .FirstOrDefault() != null
                            ? int.Parse(
                                testsList.Select(x => x?["CompletedTests"]?.Value?.ToString())
                                    .FirstOrDefault(), CultureInfo.CurrentCulture)
                            : 0;

                    isCancelled = canceledCallback?.Invoke() ?? false;
                    if (isCancelled) return null;
                    if (resultValue != null && resultValue.Any())
                    {
                        // Test Component and Test Component Result are nested within a Test Result.
                        resultValue.ToList().ForEach(x =>
                        {
                            // Result items are read through .NET reflection on their runtime type
                            // rather than as PSObject properties. Each value becomes a string,
                            // with empty as the fallback.
                            var resultProps = x != null ? x.GetType().GetProperties().ToList() : null;

                            isCancelled = canceledCallback?.Invoke() ?? false;
                            if (!isCancelled && resultProps != null)
                            {
                                var testResult = new TestResult
                                {
                                    TestId = resultProps.FirstOrDefault(p => p.Name == "TestId")?.GetValue(x)?.ToString() ?? string.Empty,
                                    TargetObject = resultProps.FirstOrDefault(p => p.Name == "TargetObject")?.GetValue(x)?.ToString() ?? string.Empty,
                                    TestComponentStatus = resultProps.FirstOrDefault(p => p.Name == "TestComponentStatus")?.GetValue(x)?.ToString() ?? string.Empty,
                                    TestStartTime = resultProps.FirstOrDefault(p => p.Name == "TestStartTime")?.GetValue(x)?.ToString() ?? string.Empty,
                                    TestEndTime = resultProps.FirstOrDefault(p => p.Name == "TestEndTime")?.GetValue(x)?.ToString() ?? string.Empty,
                                    TestScope = resultProps.FirstOrDefault(p => p.Name == "TestScope")?.GetValue(x)?.ToString() ?? string.Empty,
                                    TestServiceTarget = resultProps.FirstOrDefault(p => p.Name == "TestServiceTarget")?.GetValue(x)?.ToString() ?? string.Empty
                                };

                                // TestComponents is read as an object array. Any other type makes
                                // this null, and the result then has no components.
                                var testComponentProps = resultProps.FirstOrDefault(p => p.Name == "TestComponents")?.GetValue(x) as object[];
                                var testComponentExpected = true;
                                // A ServiceInstance-scope result with fewer components than
                                // controllers did not reach every controller, so it is forced to
                                // CompleteFailed; for example, 3 controllers and 2 components.
                                // With no components array, the lifted comparison is false and the
                                // status is kept.
                                if (testResult.TestScope == "ServiceInstance" && testComponentProps?.Count() < ControllerCount)
                                    testComponentExpected = false;
                                if (!testComponentExpected)
                                {
                                    // The forced status feeds the switch below, where it lands in
                                    // the default branch, and later ProcessResults, which pads the
                                    // missing controllers.
                                    testResult.TestComponentStatus = "CompleteFailed";
                                }

                                if (testComponentProps != null && testComponentProps.Any())
                                {
                                    foreach (var testComponentProp in testComponentProps)
                                    {
                                        var testComponentProperties =
                                            testComponentProp != null
                                                ? testComponentProp.GetType().GetProperties().ToList()
                                                : null;
                                        TestComponent testComponent;
                                        // A null component item is skipped rather than added as an
                                        // empty component.
                                        if (testComponentProperties != null)
                                        {
                                            testComponent = new TestComponent
                                            {
                                                TestId =
                                                             testComponentProperties
                                                                                    .FirstOrDefault(p => p.Name == "TestId")
                                                                                    ?.GetValue(testComponentProp)
                                                                                    ?.ToString()
                                                                                    ?? string.Empty,

                                                TestComponentStartTime =
                                                                                  testComponentProperties
                                                                                                          .FirstOrDefault(p => p.Name == "TestComponentStartTime")
                                                                                                          ?.GetValue(testComponentProp)
                                                                                                          ?.ToString()
                                                                                                          ?? string.Empty,
                                                TestComponentEndTime =
                                                                                testComponentProperties
                                                                                                        .FirstOrDefault(p => p.Name == "TestComponentEndTime")
                                                                                                        ?.GetValue(testComponentProp)
                                                                                                        ?.ToString()
                                                                                                        ?? string.Empty,

                                                TestComponentEndpoint =
                                                                                 testComponentProperties
                                                                                                         .FirstOrDefault(p => p.Name == "TestComponentEndpoint")
                                                                                                         ?.GetValue(testComponentProp)
                                                                                                         ?.ToString()
                                                                                                         ?? string.Empty,

                                                TestComponentStatus =
                                                                                  testComponentProperties
                                                                                                          .FirstOrDefault(p => p.Name == "TestComponentStatus")
                                                                                                          ?.GetValue(testComponentProp)
                                                                                                          ?.ToString()
                                                                                                          ?? string.Empty,

                                                TestComponentTarget =
                                                                                 testComponentProperties
                                                                                                         .FirstOrDefault(p => p.Name == "TestComponentTarget")
                                                                                                         ?.GetValue(testComponentProp)
                                                                                                         ?.ToString()
                                                                                                         ?? string.Empty
                                            };
                                        }
                                        else continue;

                                        // ResultDetails is cast to an object array. Each non-null
                                        // detail becomes one TestComponentResult, copied with the
                                        // same reflection pattern.
                                        var componentResultProps = (object[])testComponentProperties.FirstOrDefault(p => p.Name == "ResultDetails")?.GetValue(testComponentProp);
                                        if (componentResultProps != null && componentResultProps.Any())
                                        {
                                            foreach (var componentResultProp in componentResultProps)
                                            {
                                                if (componentResultProp != null)
                                                {
                                                    var componentResultProperties = componentResultProp.GetType().GetProperties().ToList();
                                                    testComponent.TestComponentResults.Add(new TestComponentResult
                                                    {
                                                        Severity = componentResultProperties
                                                                                            .FirstOrDefault(p => p.Name == "Severity")
                                                                                            ?.GetValue(componentResultProp)
                                                                                            ?.ToString()
                                                                                            ?? string.Empty,

                                                        Action = componentResultProperties
                                                                                            .FirstOrDefault(p => p.Name == "Action")
                                                                                            ?.GetValue(componentResultProp)
                                                                                            ?.ToString()
                                                                                            ?? string.Empty,

                                                        Explanation = componentResultProperties
                                                                                                .FirstOrDefault(p => p.Name == "Explanation")
                                                                                                ?.GetValue(componentResultProp)
                                                                                                ?.ToString()
                                                                                                ?? string.Empty,

                                                        ServiceSource = componentResultProperties
                                                                                                .FirstOrDefault(p => p.Name == "ServiceSource")
                                                                                                ?.GetValue(componentResultProp)
                                                                                                ?.ToString()
                                                                                                ?? string.Empty,

                                                        IssueId = componentResultProperties
                                                                                            .FirstOrDefault(p => p.Name == "IssueId")
                                                                                            ?.GetValue(componentResultProp)
                                                                                            ?.ToString()
                                                                                            ?? string.Empty
                                                    });
                                                }
                                            }
                                        }
                                        // Each component is added after its details are attached,
                                        // so the status checks below see complete components.
                                        testResult.TestComponents.Add(testComponent);
                                    }
                                }

                                //We have to map the statuses 
                                switch (testResult.TestComponentStatus)
                                {
                                    // Maps the service's status text to TestResultStatus. Any
                                    // other text, including CompleteFailed, falls to the default
                                    // branch: Pending when a component is still Pending, Failed
                                    // otherwise.
                                    case "CompletePassed":
                                        testResult.ResultStatus = TestResultStatus.Successful;
                                        break;

                                    case "NotRun":
                                        testResult.ResultStatus = TestResultStatus.NotRun;
                                        break;

                                    case "Pending":
                                        testResult.ResultStatus = TestResultStatus.Pending;
                                        break;

                                    default:
                                        // Test is done but didn't pass.
                                        if (testResult.TestComponents.Count(p => p.TestComponentStatus == "Pending") >= 1)
                                        {
                                            testResult.ResultStatus = TestResultStatus.Pending;
                                        }
                                        else
                                        {
                                            testResult.ResultStatus = TestResultStatus.Failed;
                                        }
                                        break;
                                }

                                //Another special case is when tests "succeed" but also have warnings; we'll call this a warnings status, but not a failure
                                Func<TestComponentResult, bool> predicate = d => d.Severity == "Warning";
                                // For a Successful result, one warning detail on any component is
                                // enough. For other statuses, the check applies AnyAndAll to the
                                // components and to their details.
                                if (testResult.ResultStatus == TestResultStatus.Successful ?
                                             testResult.TestComponents.Any(c => c.TestComponentResults != null && c.TestComponentResults.Any(predicate)) :
                                             testResult.TestComponents.AnyAndAll(c => c.TestComponentResults != null && c.TestComponentResults.AnyAndAll(predicate)))
                                {
                                    testResult.ResultStatus = TestResultStatus.Warnings;
                                }
                                // Any component reported as CompleteFailed overrides a warning
                                // outcome and makes the result Failed.
                                if(testResult.TestComponents.Count(p => p.TestComponentStatus == "CompleteFailed") > 0)
                                {
                                    testResult.ResultStatus = TestResultStatus.Failed;
                                }
                                // A Failed result whose details on every component are all
                                // warnings is downgraded to Warnings, and its components are
                                // relabelled Warning. All is true on an empty sequence, so a
                                // Failed result with no components, or whose components have no
                                // details, also becomes Warnings.
                                if (testResult.ResultStatus == TestResultStatus.Failed && testResult.TestComponents.All(c => c.TestComponentResults != null && c.TestComponentResults.All(predicate)))
                                {
                                    testResult.ResultStatus = TestResultStatus.Warnings;
                                    foreach (TestComponent testComponent in testResult.TestComponents)
                                    {
                                        testComponent.TestComponentStatus = "Warning";
                                    }
                                }
                                testResults.Add(testResult);
                            }
                        }
                        );
                    }
                    // Copies the parsed status, count and results into the task. ClearAndAddRange
                    // replaces any previous contents.
                    testTask.Status = status;
                    testTask.CompletedTests = completedTests;
                    testTask.TestResults.ClearAndAddRange(testResults);
                }
                else
                {
                    Log.TraceMsg("Environment Tests not found as failed to obtain result from the output.");
                }
                return testTask;
            }
        }

        /// <summary>
        /// Summarises a finished run, edits the results in place, and records metrics with
        /// SiteUpgradeController. It sets IsProcessingDone before anything else, so further calls
        /// do nothing until that flag is cleared elsewhere. It counts outcomes, appends guidance to
        /// the Action text of details on CompleteFailed components, and adds placeholder components
        /// for controllers that a ServiceInstance test never reached.
        /// </summary>
        public static void ProcessResults(Dictionary<TestDefinition, List<TestResult>> allResults)
        {
            // Don't need to do any processing if the results have already been processed
            if (!SiteUpgradeController.IsProcessingDone)
            {
                // The flag is set even when allResults is null or empty, so that case is also
                // recorded only once.
                SiteUpgradeController.IsProcessingDone = true;
                if (allResults != null && allResults.Any())
                {
                    // Successes are counted per definition, while the other counts are per result.
                    // A definition whose results are Successful and Failed counts once in each.
                    var numSuccesses = allResults.Values.Count(x => x.Any(y => y.ResultStatus == TestResultStatus.Successful));
                    var failedTestIds = allResults.Values.SelectMany(n => n.Where(y => y.ResultStatus == TestResultStatus.Failed))
                        .Select(z => z.TestId).ToList();
                    // Ids are joined with commas, for example A,B,C. With no ids the list is null,
                    // not empty, and that null is what gets logged and stored.
                    var failedTestList = (failedTestIds.Count > 0) ? failedTestIds.Aggregate((x, y) => x + "," + y) : null;
                    var warningTestIds = allResults.Values.SelectMany(n => n.Where(y => y.ResultStatus == TestResultStatus.Warnings))
                        .Select(z => z.TestId).ToList();
                    var warningTestsList = (warningTestIds.Count > 0) ? warningTestIds.Aggregate((x, y) => x + "," + y) : null;

                    var notRunTestIds = allResults.Values.SelectMany(n => n.Where(y => y.ResultStatus == TestResultStatus.NotRun))
                        .Select(z => z.TestId).ToList();
                    var notRunTestsList = (notRunTestIds.Count > 0) ? notRunTestIds.Aggregate((x, y) => x + "," + y) : null;

                    SuccessTestCount = numSuccesses;
                    FailedTestCount = failedTestIds.Count;
                    NotRunTestCount = notRunTestIds.Count;
                    WarnTestCount = warningTestIds.Count;

                    // The run total logged here is the number of definitions, not the number of
                    // results.
                    Log.TraceMsg("Test Run: {0}, Tests Succeeded: {1}, Tests Failed: {2}, Warnings: {3}, Tests Not Run: {4}", allResults.Count, numSuccesses, failedTestIds.Count, warningTestIds.Count, notRunTestIds.Count);
                    Log.TraceMsg("Failed: {0}, Warnings: {1}, NotRun: {2}", failedTestList, warningTestsList, notRunTestsList);

                    // Selects results that have at least one component with status CompleteFailed,
                    // whatever their overall status.
                    var completeFailedTests = allResults.Values.SelectMany(n => n.Where(y => y.TestComponents.Any(t => t.TestComponentStatus == "CompleteFailed"))).Select(z => z).ToList();
                    foreach (var failedTest in completeFailedTests)
                    {
                        foreach (var testComponent in failedTest.TestComponents)
                        {
                            foreach (var testComponentResults in testComponent.TestComponentResults)
                            {
                                // The appended text depends on the issue id. The database-null
                                // bootstrap issue gets one reference, and the registration and
                                // instance mismatch issues get another. The broker-client issue
                                // gets the same reference as the mismatch issues, but without a
                                // leading space.
                                if (testComponentResults.IssueId == "BootstrapStateDbNull")
                                {
                                    testComponentResults.Action += " See <a href=\"https://docs.vendor.example/en-us/virtual-apps-desktops/d-0071.html\">CTX140319</a> for details. When the issues are resolved, restart the Site tests.";
                                }
                                else if (testComponentResults.IssueId == "BootstrapStateSiteIsolated" ||
                                    testComponentResults.IssueId == "UnregisteredServiceInstance" ||
                                    testComponentResults.IssueId == "ExtraRegisteredServiceInstance" ||
                                    testComponentResults.IssueId == "MismatchedConfigurationServiceServiceInstance" ||
                                    testComponentResults.IssueId == "MissingConfigurationServiceServiceInstance" ||
                                    testComponentResults.IssueId == "MismatchedServiceInstance")
                                {
                                    testComponentResults.Action += " See <a href=\"https://support.vendor.example/article/CTX216685?SiteUpgradeTests\">CTX216685</a> for details. When the issues are resolved, restart the Site tests.";
                                }
                                else if(testComponentResults.IssueId == "IssueId_EnvTestBrokerClientNotRunning")
                                {
                                    testComponentResults.Action += "See <a href=\"https://support.vendor.example/article/CTX216685?SiteUpgradeTests\">CTX216685</a> for details. When the issues are resolved, restart the Site tests.";
                                }
                                // For schema tests the explanation and action are replaced
                                // outright after any append above, so the replacement wins.
                                if(failedTest.TestId.Contains("_SchemaNotModified"))
                                {
                                    testComponentResults.Explanation = "Schema info could not be obtained due to issues with the database connection";
                                    testComponentResults.Action = " See <a href=\"https://docs.vendor.example/en-us/virtual-apps-desktops/d-0071.html\">CTX140319</a> for details. When the issues are resolved, restart the Site tests.";
                                }
                            }
                        }
                        // Every selected result is forced to Failed, overriding a Warnings status
                        // that CheckTaskAndUpdate may have given it.
                        failedTest.ResultStatus = TestResultStatus.Failed;
                    }

                    // Uses the result-level status, which CheckTaskAndUpdate sets to
                    // CompleteFailed for ServiceInstance results with fewer components than
                    // controllers.
                    var failedTestsWithIncompleteComponents = allResults.Values.SelectMany(n => n.Where(y => y.TestComponentStatus == "CompleteFailed")).Select(z => z).ToList();
                    foreach (var failedTestComponent in failedTestsWithIncompleteComponents)
                    {
                        var listComp = new List<TestComponent>();
                        // Padding runs once per existing component and copies that component's
                        // fields, so each missing controller gets one placeholder per existing
                        // component. A result with no components gets none. With controllers A, B
                        // and C and one component targeting A, placeholders for B and C are added.
                        foreach(var testComponent in failedTestComponent.TestComponents)
                        {
                            if (failedTestComponent.TestScope == "ServiceInstance" &&
                                failedTestComponent.TestComponents.Count() < ControllerCount)
                            {
                                // Fixed explanation and action shared by every placeholder added
                                // for this result.
                                string explanation = "Test could not be run on the controller.";
                                string action = "See <a href=\"https://support.vendor.example/article/CTX216685?SiteUpgradeTests\">CTX216685</a> for details. When the issues are resolved, restart the Site tests.";

                                // Controller names that no component's TestComponentTarget matches
                                // exactly.
                                IEnumerable<string> listControllersNotRun = Controllers.Where(
                                    p => !failedTestComponent.TestComponents.Any(p2 => p2.TestComponentTarget == p)).ToList();

                                foreach (var testComponentTarget in listControllersNotRun.ToList())
                                {
                                    Log.TraceMsg("Tests {0} cloud not be run on the controller {1}", failedTestComponent.TestId, testComponentTarget);
                                    // Copies the fields of the current existing component through
                                    // reflection. Only the target is replaced, with the missing
                                    // controller's name.
                                    List<PropertyInfo> testComponentProperties = testComponent.GetType().GetProperties().ToList();
                                    var newTestComponents = new TestComponent
                                    {
                                        TestId =
                                            testComponentProperties
                                                .FirstOrDefault(p => p.Name == "TestId")
                                                ?.GetValue(testComponent)
                                                ?.ToString()
                                            ?? string.Empty,

                                        TestComponentStartTime =
                                            testComponentProperties
                                                .FirstOrDefault(p => p.Name == "TestComponentStartTime")
                                                ?.GetValue(testComponent)
                                                ?.ToString()
                                            ?? string.Empty,

                                        TestComponentEndTime =
                                            testComponentProperties
                                                .FirstOrDefault(p => p.Name == "TestComponentEndTime")
                                                ?.GetValue(testComponent)
                                                ?.ToString()
                                            ?? string.Empty,

                                        TestComponentEndpoint =
                                            testComponentProperties
                                                .FirstOrDefault(p => p.Name == "TestComponentEndpoint")
                                                ?.GetValue(testComponent)
                                                ?.ToString()
                                            ?? string.Empty,

                                        TestComponentStatus =
                                            testComponentProperties
                                                .FirstOrDefault(p => p.Name == "TestComponentStatus")
                                                ?.GetValue(testComponent)
                                                ?.ToString()
                                            ?? string.Empty,

                                        TestComponentTarget = testComponentTarget
                                    };
                                    // Each placeholder carries one Error detail stating that the
                                    // test could not be run on that controller.
                                    newTestComponents.TestComponentResults.Add(new TestComponentResult
                                    {
                                        Severity = "Error",
                                        Action = action,
                                        Explanation = explanation,
                                        ServiceSource = "",
                                        IssueId = ""
                                    });
                                    // Collected separately because the component list being
                                    // enumerated cannot change during the foreach; it is merged
                                    // after the loop.
                                    listComp.Add(newTestComponents);
                                }
                            }
                        }
                        failedTestComponent.TestComponents.AddRange(listComp);
                    }

                    // Stash the results either way for debugging and trace info
                    SiteUpgradeController.SetTestResultMetrics(allResults.Count, numSuccesses, failedTestIds.Count, warningTestIds.Count, notRunTestIds.Count);
                    // The call above records the definition count as the run total. This call
                    // stores the joined id lists, any of which may be null.
                    SiteUpgradeController.SetTestResults(failedTestList, notRunTestsList, warningTestsList);
                }
                else
                {
                    // A null or empty dictionary records all-zero metrics and changes no results.
                    SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
                    Log.TraceMsg("No Test results to process");
                }
            }
        }

        /// <summary>
        /// Logs each result whose status is not Successful, then every detail of each of its
        /// components, numbered from 1 within each component. Nothing is changed.
        /// </summary>
        public static void PrintFailureDetails(Dictionary<TestDefinition, List<TestResult>> allResults)
        {
            Log.TraceMsg("Printing Failure Details:");
            foreach (var currTestResult in allResults.Values.SelectMany(testResults => testResults.Where(y => y.ResultStatus != TestResultStatus.Successful)).ToList())
            {
                // Logs the raw component status text from the service next to the test id, not the
                // mapped ResultStatus.
                Log.TraceMsg("Environment Test '{0}' completed with Test Result Status => [{1}] ", currTestResult.TestId, currTestResult.TestComponentStatus);
                if (currTestResult.ResultStatus != TestResultStatus.Successful)
                {
                    currTestResult.TestComponents.ForEach(x =>
                    {
                        int resultCount = 0;
                        x.TestComponentResults.ForEach(y =>
                        {
                            // The counter is local to each component, so numbering restarts at 1
                            // for every component.
                            Log.TraceMsg("Test Component Target: '{0}', Result: {1}", x.TestComponentTarget, ++resultCount);
                            Log.TraceMsg("Severity: {0}, Service Source: {1}, Issue Id: {2}", y.Severity, y.ServiceSource, y.IssueId);
                            Log.TraceMsg("Explanation: {0}", y.Explanation);
                            Log.TraceMsg("Action: {0}", y.Action);
                        });
                    });
                }
            }
        }

        /// <summary>
        /// Runs the whole site-test flow and returns each submitted definition mapped to its
        /// results. Steps run in a fixed order: module paths, controller init, starting three
        /// services, site id, controller version (which finalises PreliminarySiteTestIds),
        /// controller list, then upgrade status. An upgraded site returns an empty dictionary, and
        /// permission or service problems throw. Otherwise the filtered definitions run as one
        /// asynchronous task, polled until Finished or Cancelled, with progress sent through
        /// updateProgress.
        /// </summary>
        public static Dictionary<TestDefinition, List<TestResult>> RunAllEnvironmentTests(Action<EnvTestProgressModel> updateProgress = null, IsCanceledCallback canceledCallback = null)
        {
            //We return a dictionary with the Test Definition and the result from the Environment tests
            var allResults = new Dictionary<TestDefinition, List<TestResult>>();
            try
            {
                // Get location of powershell commandlets
                GetEnvTestModulePath();
                GetConfigTestModulePath();
                SiteUpgradeController.Init();
                StartDelegatedAdminService();
                // The wait results are not checked. Each call only gives the just-started service
                // up to 15 seconds before the flow moves on.
                CoreUtilities.IsServiceRunning("ObrotroDelegatedAdmin", 15);
                StartConfigService();
                CoreUtilities.IsServiceRunning("ObrotroConfigurationService", 15);
                StartEnvTestService();
                CoreUtilities.IsServiceRunning("ObrotroEnvTest", 15);
                // Calls GetSiteProperty directly, so the value goes to SiteUpgradeController
                // without updating the SiteGuid field.
                SiteUpgradeController.SetSiteGuid(GetSiteProperty(EnvTestHelper.SiteId));
                // Must come before GetAllEnvironmentTests, because it extends and renames
                // PreliminarySiteTestIds for the installed version.
                SiteUpgradeController.SetControllerVersion(GetControllerSrcVersion());
                // Fills Controllers and ControllerCount. The status forcing in CheckTaskAndUpdate
                // and the padding in ProcessResults depend on these values.
                UpdateControllerInfo();
                switch (GetSiteUpgradeStatus())
                {
                    case SiteUpgradeStatus.Upgraded:
                        Log.TraceMsg("At least one of the DDCs on this site is already upgraded. So, site tests are skipped.");
                        break;

                    case SiteUpgradeStatus.PermissionDenied:
                        Log.TraceMsg("The user does not have enough permissions to check site status or run site tests.");
                        // PermissionDenied also covers unexpected errors during the status check,
                        // so this exception can stand for more than a rights problem.
                        throw new UnauthorizedAccessException("User does not have permission to run site tests");

                    case SiteUpgradeStatus.ServiceNotRunning:
                        Log.TraceMsg("A Obrotro Fma Service is not running. Kindly start the services and retry again.");
                        // Raised when any existing site service was not running within the
                        // five-minute shared deadline.
                        throw new System.InvalidOperationException("A Obrotro Fma Service is not running. Kindly start the services and retry again.");

                    case SiteUpgradeStatus.NotUpgraded:
                    default:
                        Log.TraceMsg("Site is not upgraded yet. Meta-installer will try to run environment tests now.");

                        // Both the service wait and an OK status reply are required. Otherwise no
                        // test runs and the dictionary comes back empty.
                        if (IsEnvTestServiceRunning() && GetEnvTestServiceStatus())
                        {
                            // The as cast succeeds because GetAllEnvironmentTests returns a List
                            // on every path.
                            var envTests = GetAllEnvironmentTests() as List<TestDefinition>;

                            // We need to verify that the relevant service instance tests have been run on the site, at least as a sanity check.
                            // If the service instance tests aren't in the metadata for this site, we can't upgrade
                            if (envTests != null && envTests.Count != PreliminarySiteTestIds.Count)
                            {
                                // Lists each preliminary id that has no matching definition, so if
                                // the site defines all but two, those two are logged before the
                                // throw. An empty definitions list also fails this check.
                                var missingServiceInstanceTests = PreliminarySiteTestIds.Where(p => !envTests.Any(p2 => p2.TestId == p)).ToList();
                                foreach(var missingServiceInstanceTest in missingServiceInstanceTests)
                                {
                                    Log.TraceMsg("Service Instance issue: Missing Test {0}", missingServiceInstanceTest);
                                }
                                Log.TraceErr("The Site tests require that several Obrotro services be registered and running properly, and that the Site database connection strings are configured correctly. Issues were detected, so the tests were not run.");
                                Log.TraceErr("See https://support.vendor.example/article/CTX216685?SiteUpgradeTests for details. When the issues are resolved, restart the Site tests..");
                                SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                                // This throw is caught by the general handler below, logged, and
                                // rethrown to the caller.
                                throw new System.InvalidOperationException("Issues discovered while checking Service State and Instance Registrations.");
                            }
                            if (envTests != null && envTests.Any())
                            {
                                TotalTestCount = envTests.Count;
                                var model = new EnvTestProgressModel
                                {
                                    TestsAvailable = envTests.Count
                                };
                                // The first progress report carries only the number of tests
                                // available.
                                updateProgress?.Invoke(model);
                                /*
                                *   Get-EnvTestTask returns
                                *      a list of TestResults (pipelined each as PSObjects)
                                *      a string status
                                *      an int indicating how many Tests have completed. This number should always be less than the number of tests we dispatched.
                                *
                                *   Each test result has the following form:
                                *      'TestId' = string
                                *      'TestTargetObject' = string
                                *      'TestComponentStatus' = string
                                *      'TestStartTime' = datetime.tostring
                                *      'TestEndTime' = datetime.tostring
                                *      'TestScope' = string
                                *      'TestServiceTarget' = string
                                *      'TestComponents' = PSObject e below
                                *
                                * PSObject e above, 'TestComponents', has a list of TestComponents, pipelined one by one ( usually there are 6) in format:
                                *      'TestId' = String
                                *      'TestComponentStartTime' = datetime.toString
                                *      'TestComponentEndTime' = datetime.toString
                                *      'TestComponentEndpoint' = String
                                *      'TestComponentStatus' = String
                                *      'TestComponentTarget' = string
                                *      'ResultDetails' = PSObject that gives more info about the test
                                *
                                *  PSObject ResultDetails is an array of objects that looks like this:
                                *      'Severity'
                                *      'Action'
                                *      'Explanation'
                                *      'ServiceSource'
                                *      'IssueId'
                                *
                                * */

                                using (var poshRuntime = new PoshRuntime())
                                {
                                    // Builds one script that defines $testDef0, $testDef1 and so
                                    // on, then pipes them as an array into Start-EnvTestTask. For
                                    // tests A and B the text is
                                    // $testDef0=New-EnvTestDiscoveryTargetDefinition -TestId
                                    // A;$testDef1=New-EnvTestDiscoveryTargetDefinition -TestId B;
                                    // then a semicolon, then $envTestTask = @($testDef0,$testDef1
                                    // ) | Start-EnvTestTask -RunAsynchronously; $envTestTask.
                                    string testDefinitionsScript = "";
                                    string startTaskScript = "$envTestTask = @(";

                                    for (int i = 0; i < envTests.Count; i++)
                                    {
                                        // create a test definition object of each test we want to run
                                        testDefinitionsScript += "$testDef" + (i).ToString(CultureInfo.CurrentCulture) + @"=New-EnvTestDiscoveryTargetDefinition -TestId " + envTests[i].TestId + ";";
                                        // tell the start environment test piece to run each of our tests
                                        startTaskScript +=
                                                    "$testDef" + (i).ToString(CultureInfo.CurrentCulture) + ",";
                                    }
                                    //remove the last "," character
                                    startTaskScript = startTaskScript.Substring(0, startTaskScript.Length - 1);

                                    // The trailing comma was trimmed just above. envTests is
                                    // non-empty here, so there is always one to remove. Each
                                    // TestId is inserted unquoted and must read as one PowerShell
                                    // token.
                                    startTaskScript += " ) | Start-EnvTestTask -RunAsynchronously; $envTestTask";

                                    // The EnvTest module import is prefixed once, ahead of both
                                    // the definitions and the start command.
                                    IList<PSObject> result = poshRuntime.ExecuteScript(CreateEnvTestScript(testDefinitionsScript + ";" + startTaskScript));

                                    var propertyInfoCollection =
                                        result?.Select(x => x.Properties).ToList();
                                    if (propertyInfoCollection != null && propertyInfoCollection.Any())
                                    {
                                        // subsequent queries don't include the TaskId so stash this one
                                        var taskId = result.First().Properties.Where(x => x.Name == "TaskId").Select(y => y.Value).FirstOrDefault()?.ToString();
                                        Log.TraceMsg("Site test task {0} created", taskId);
                                        bool done = false;
                                        TestTask currTask = new TestTask();

                                        // poll until the task has finished or was cancelled
                                        try
                                        {
                                            // Each pass opens a fresh PowerShell session through
                                            // CheckTaskAndUpdate. A Cancelling status does not end
                                            // the loop; only Finished or Cancelled does.
                                            while (!done)
                                            {
                                                currTask = CheckTaskAndUpdate(taskId, canceledCallback);
                                                // A null task means the cancel callback fired. The
                                                // dictionary returned is still empty at this point.
                                                if (currTask == null) return allResults;

                                                if (updateProgress != null)
                                                {
                                                    // CompletedTests is read through its Value, and the
                                                    // counts are recomputed from scratch on each pass
                                                    // over the full result list.
                                                    model.TestsCompleted = currTask.CompletedTests.Value;
                                                    model.TestsSucceeded =
                                                        currTask.TestResults.Count(s => s.ResultStatus == TestResultStatus.Successful);
                                                    model.TestsFailed =
                                                        currTask.TestResults.Count(s => s.ResultStatus == TestResultStatus.Failed);
                                                    model.TestsNotRun =
                                                        currTask.TestResults.Count(s => s.ResultStatus == TestResultStatus.NotRun);
                                                    model.TestsWithWarnings =
                                                        currTask.TestResults.Count(s => s.ResultStatus == TestResultStatus.Warnings);
                                                    updateProgress(model);
                                                }

                                                // Exact, case-sensitive comparison with the status
                                                // text the service returns.
                                                if (currTask.Status == TaskStatusFinished || currTask.Status == TaskStatusCancelled)
                                                {
                                                    done = true;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.TraceException(ex);
                                            // Rethrown unchanged, so the outer handlers below
                                            // still classify it by type.
                                            throw;
                                        }

                                        // Groups the final task's results by exact TestId. A
                                        // definition with no results maps to an empty list. The
                                        // keys are the definition objects themselves.
                                        foreach (var testDef in envTests)
                                        {
                                            allResults.Add(testDef, currTask.TestResults.Where(x => x.TestId == testDef.TestId).Select(x => x).ToList());
                                        }
                                    }
                                }

                                if (allResults.Values.Any(x => x.Any(s => s.ResultStatus == TestResultStatus.Failed)))
                                {
                                    Log.TraceErr("One or more Environment Test(s) failed.");
                                }
                                else
                                {
                                    Log.TraceMsg("None of the Environment Tests failed. Site is in good health.");
                                }
                            }
                        }
                        else
                        {
                            Log.TraceErr("Could not run environment tests because the service status is not OK.");
                        }
                        break;
                }
            }
            catch (CmdletInvocationException ex)
            {
                // The error text decides which ignore reason is recorded. Every branch rethrows
                // the original exception afterwards.
                if (ex.Message.Contains("None of the service instances retrieved from the configuration service match the requested client profile"))
                {
                    SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
                    Log.TraceErr("Execution of Get-EnvTestDefinition cmdlet gave exception possibly due to Obrotro service instance registrations not in correct state");
                    Log.TraceErr("The Site tests require service instance registration states of Obrotro services to be in working condition. Issues were detected due to which tests were not executed.");
                    Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                }
                else if(ex.Message.Contains("Object reference not set to an instance of an object"))
                {
                    // A null-reference message from the service is recorded as NoEnvTests here,
                    // unlike GetSiteUpgradeStatus, which records ServiceInstanceIssue for the same
                    // text.
                    SiteUpgradeController.SetIgnoreReason("NoEnvTests");
                    Log.TraceErr("Execution of Get-EnvTestDefinition cmdlet gave exception and no results. ");
                    Log.TraceErr("Kindly follow https://support.vendor.example/article/CTX216685?SiteUpgradeTests to troubleshoot.");
                }
                else
                {
                    Log.TraceMsg("CmdletInvocationException: Failed to run site tests.");
                }

                Log.TraceException(ex);
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                // Covers both the PermissionDenied path above and authentication errors raised
                // while polling.
                Log.TraceMsg("UnauthorizedAccessException: Failed to run site tests because the user does not have enough privileges to run them.");
                Log.TraceException(ex);
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its message and source and rethrown unchanged.
                Log.TraceErr(string.Format(CultureInfo.InvariantCulture, "One or more tests failed to run due to an unknown exception: {0}, Source: {1}", ex.Message, ex.Source));

                Log.TraceException(ex);
                throw;
            }
            // Reached for a finished run, an upgraded site, or a service whose status was not OK.
            return allResults;
        }
        #endregion
    }

}
