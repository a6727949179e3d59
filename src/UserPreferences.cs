/*
 * Holds the installer's option set in one object. The constructor creates its collections and
 * calls Reset to load defaults; callers then change properties, and the object is written to and
 * read back from XML through XmlSerializer. IsHdxMsiUpgrade and IsServerVdi keep no field and go
 * straight to a value under the product's registry key, so reading, writing or logging the object
 * can touch the registry. ToString renders a per-product text dump for the trace log.
 * GetProductOptionsHexString packs flags and counts into a fixed-position character string and, as
 * a side effect, tests controller connections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;
using static Obrotro.MetaInstaller.MetaInstallerApplication;

using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.UI;
namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// XmlRoot makes this class the document root. XmlInclude lets the serializer handle
    /// WizardState instances placed in the Collection&lt;object&gt; exposed by Metadata; an object
    /// of any other type the serializer does not know makes serialization fail.
    /// </summary>
    [XmlRoot]
    [XmlInclude(typeof(WizardState))]


    public class UserPreferences
    {

        #region Serialization constants & readonly objects

        /// <summary>
        /// File name appended to PreferencesFolder to form the preferences path.
        /// </summary>
        private const string PreferencesFileName = "UserPrefs.xml";

        /// <summary>
        /// Rebuilt on each read from the machine-wide common application data folder, so it does
        /// not vary per user. The literal ends with a backslash, which PreferencesFilePath relies
        /// on.
        /// </summary>
        private static string PreferencesFolder
        {
            get
            {
                return Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrotro\XenDesktop Setup\");
            }
        }
        /// <summary>
        /// Uses plain string concatenation rather than Path.Combine, which works because
        /// PreferencesFolder ends in a separator. For example, a common data folder of
        /// C:\ProgramData gives C:\ProgramData\Obrotro\XenDesktop Setup\UserPrefs.xml.
        /// </summary>
        private static string PreferencesFilePath
        {
            get
            {
                return PreferencesFolder + PreferencesFileName;
            }
        }


        #endregion Serialization constants & readonly objects

        #region local variables -- without parameter chain

        /// <summary>
        /// XmlSerializer calls this public parameterless constructor when reading, so a
        /// deserialized object first gets the Reset defaults and then only the elements present in
        /// the file overwrite them. Every collection must exist before Reset runs, because Reset
        /// clears _metadata and would throw NullReferenceException on a null field.
        /// </summary>
        public UserPreferences()
        {
            preselectedGroups = new List<IInstallableComponentGroup>();
            resumingGroups = new Collection<string>();
            componentAlternatePaths = new Collection<ComponentAlternatePath>();
            _metadata = new Collection<object>();
            excludeComponentsList = new Collection<string>();
            validExcludeComponentsList = new Collection<string>();
            includeAdditionalComponentsList = new Collection<string>();
            validIncludeAdditionalComponentsList = new Collection<string>();
            vdaServiceStartType = new Collection<string>();
            wuauservServiceStartType = new Collection<string>();
            edgeupdateServiceStartType = new Collection<string>();
            msiResult = new Collection<string>();
            Reset();
        }

        //  additional collections go here.
        #region Additional Collections 
        private readonly IList<IInstallableComponentGroup> preselectedGroups;

        /// <summary>
        /// Backing store for ResumingGroups. It is exposed without a setter, so callers add and
        /// remove entries rather than replace the collection.
        /// </summary>
        private Collection<string> resumingGroups;
        /// <summary>
        /// Backing store for Metadata. Reset empties it, unlike the other collections here, which
        /// keep their entries across a Reset.
        /// </summary>
        private Collection<object> _metadata;
        private Collection<ComponentAlternatePath> componentAlternatePaths;
        /// <summary>
        /// The exclude and include lists come in pairs of separate collections. Only the plain
        /// ExcludeComponentsList and IncludeAdditionalComponentsList, not their Valid counterparts,
        /// are counted in GetProductOptionsHexString and printed by ToString.
        /// </summary>
        private Collection<string> excludeComponentsList;
        private Collection<string> validExcludeComponentsList;
        private Collection<string> includeAdditionalComponentsList;
        private Collection<string> validIncludeAdditionalComponentsList;
        /// <summary>
        /// The three service start type lists are printed by ToString only when they have entries;
        /// no code in this class adds to them.
        /// </summary>
        private Collection<string> vdaServiceStartType;
        private Collection<string> wuauservServiceStartType;
        private Collection<string> edgeupdateServiceStartType;
        /// <summary>
        /// Joined into the ToString dump only for the VDA installer, and printed there even when
        /// empty.
        /// </summary>
        private Collection<string> msiResult;

        /// <summary>
        /// A public field rather than a property. XmlSerializer writes public fields too, so it is
        /// saved and restored, but Reset does not touch it.
        /// </summary>
        [XmlElement]
        public string CwaAutoUpdaterValue;

        /// <summary>
        /// The initializer sets NoSelection once per construction. Reset leaves it alone, so a
        /// later Reset keeps whatever value was set.
        /// </summary>
        [XmlElement]
        public LicenseServerTelemetryData LicenseServerTelemetryData { get; set; } = LicenseServerTelemetryData.NoSelection;
        #endregion
        #endregion local variables -- without parameter chain


        #region properties
        /// <summary>
        /// Has no XmlElement attribute, but as a public read/write property it is still serialized
        /// under XmlSerializer's defaults. Reset reads it before clearing it.
        /// </summary>
        public bool NoPrerequisites { get; set; }

        [XmlElement]
        public bool OnlyPrerequisites { get; set; }

        [XmlElement]
        public string CDRoot { get; set; }

        [XmlElement]
        public string PostInstallTask { get; set; }

        [XmlElement]
        public bool ShowUI { get; set; }

        /// <summary>
        /// Plain backing field. The InstallSqlServer accessors add no logic, so Reset's assignment
        /// lands here directly.
        /// </summary>
        private bool installSql;
        [XmlElement]
        public bool InstallSqlServer
        {
            get
            {
                return installSql;
            }
            set
            {
                installSql = value;
            }
        }

        [XmlElement]
        public bool NoPendingRebootCheck { get; set; }

        [XmlElement]
        public bool IgnoreSiteTestFailure { get; set; }
        [XmlElement]
        public bool ChangeFirewall { get; set; }

        [XmlElement]
        public bool ConfigureRemoteAssistance { get; set; }

        [XmlElement]
        public bool InstallRemoteAssistance { get; set; }

        [XmlElement]
        public bool InstallSRPolicyConsole { get; set; }

        [XmlElement]
        public bool InstallSRServer { get; set; }

        [XmlElement]
        public bool InstallSRLogging { get; set; }

        [XmlElement]
        public bool InstallSRDatabase { get; set; }

        [XmlElement]
        public string SRDatabaseInstanceName { get; set; }

        [XmlElement]
        public string SRDatabaseName { get; set; }

        [XmlElement]
        public string SRDatabaseFailoverPartner { get; set; }

        [XmlElement]
        public string SRSQLUserName { get; set; }

        /// <summary>
        /// ToString never prints this value, even when it prints SRSQLUserName.
        /// </summary>
        [XmlElement]
        public string SRSQLPassword { get; set; }

        [XmlElement]
        public bool EnableSQLServerAuthentication { get; set; }

        [XmlElement]
        public string SRLoggingDatabaseName { get; set; }

        [XmlElement]
        public string SRLoggingDatabaseFailoverPartner { get; set; }

        [XmlElement]
        public bool EnableSRLogging { get; set; }

        [XmlElement]
        public bool EnableForcedSRLogging { get; set; }

        [XmlElement]
        public string SRServerNameForAgent { get; set; }

        [XmlElement]
        public string SRProtocolForAgent { get; set; }

        [XmlElement]
        public string SRPortForAgent { get; set; }

        [XmlElement]
        public bool EnableSRAzureADSupportForAgent { get; set; }

        [XmlElement]
        public bool ConfigureUdpPorts { get; set; }

        [XmlElement]
        public bool ConfigureHdxUdpPorts { get; set; }

        [XmlElement]
        public bool ConfigureUpsServerPrinterPorts { get; set; }

        [XmlElement]
        public bool ConfigureSPAPorts { get; set; }

        [XmlElement]
        public bool ConfigureHdxTlsDtlsPorts { get; set; }

        [XmlElement]
        public bool ConfigureScreenSharingPorts { get; set; }

        /// <summary>
        /// Has no backing field: the getter asks RegistryUtilities.CheckRegValue whether
        /// HdxMsiUpgrade under the product registry key matches 1. XmlSerializer calls the getter
        /// on write and the setter on read. Saving the object therefore records the current
        /// registry state, and loading a file rewrites the registry.
        /// </summary>
        [XmlElement]
        public bool IsHdxMsiUpgrade
        {
            get
            {
                return RegistryUtilities.CheckRegValue(IsHdxMsiUpgradeRegistryPath, "HdxMsiUpgrade", 1);
            }
            set
            {
                // CreateSubKey opens the product key under HKLM, creating it if absent, and the
                // using block disposes the handle. Setting true stores DWORD 1. Setting false
                // deletes the value rather than storing 0.
                using (RegistryKey hklm_control_HDX = Registry.LocalMachine.CreateSubKey(IsHdxMsiUpgradeRegistryPath))
                {
                    if (value == true)
                    {
                        RegistryUtilities.SetRegValue(IsHdxMsiUpgradeRegistryPath, "HdxMsiUpgrade", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        RegistryUtilities.DeleteRegValue(IsHdxMsiUpgradeRegistryPath, "HdxMsiUpgrade");
                    }
                }
            }
        }

        [XmlElement]
        public bool CoreHdxDomainMsiUpgrading { get; set; }

        [XmlElement]
        public bool OptionalComponentAPPvComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentUpmComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentUpmVdaPluginComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentMcsIoComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentVdaUpgradeAgentComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentUplComponent { get; set; }

        [XmlElement]
        public bool OptionalComponentRendezvousV2 { get; set; }

        [XmlElement]
        public bool OptionalComponentCtxBackup { get; set; }

        /// <summary>
        /// Raw detected value; the IsVirtualMachine getter combines it with the two user overrides.
        /// </summary>
        private bool isVirtualMachine;
        [XmlElement]
        public bool IsVirtualMachine
        {
            get
            {
                // The virtual override wins over everything else, and the physical override then
                // masks the detected value. Example: detected true with the physical override true
                // and the virtual override false gives false; detected false with the virtual
                // override true gives true. The serializer saves the getter's result, so a saved
                // file holds the combined value, not the raw one.
                return UserOverridenVirtualMachine || (this.isVirtualMachine && !UserOverridenPhysicalMachine);
            }
            set
            {
                this.isVirtualMachine = value;
            }
        }

        /// <summary>
        /// Same lookup as IsHdxMsiUpgradeRegistryPath: the MetaInstallerComponent registered with
        /// InstallationEnvironment.Manager supplies ProductRegistryKeyPath. If the lookup returns
        /// no MetaInstallerComponent, the as cast yields null and reading the path throws
        /// NullReferenceException. Both registry-backed properties therefore need the manager set
        /// up first.
        /// </summary>
        private static string IsServerVdiRegistryPath
        {
            get
            {
                return (InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent).ProductRegistryKeyPath;
            }
        }

        private static string IsHdxMsiUpgradeRegistryPath
        {
            get
            {
                return (InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent).ProductRegistryKeyPath;
            }
        }

        [XmlElement]
        public bool DisableOSCheck { get; set; }

        [XmlElement]
        public bool IgnoreDBCheckFailure { get; set; }

        [XmlElement]
        public bool IgnoreHWCheckFailure { get; set; }

        [XmlElement]
        public bool UserOverridenMediaFeature { get; set; }

        [XmlElement]
        public bool RemovePvdAck { get; set; }

        [XmlElement]
        public bool RemoveAppDiskAck { get; set; }

        [XmlElement]
        public bool? SendExperienceMetrics { get; set; }

        [XmlElement]
        public bool SkipDisableWindowsUpdateService { get; set; }

        [XmlElement]
        public bool SkipHdxDriverCheck { get; set; }

        /// <summary>
        /// Same registry-backed pattern as IsHdxMsiUpgrade, using the ServerVDI value. There is no
        /// field, so the XML round trip and GetProductOptionsHexString read or write the registry,
        /// and loading a file with false deletes the value.
        /// </summary>
        [XmlElement]
        public bool IsServerVdi
        {
            get
            {
                return RegistryUtilities.CheckRegValue(IsServerVdiRegistryPath, "ServerVDI", 1);
            }
            set
            {
                using (RegistryKey hklm_control_HDX = Registry.LocalMachine.CreateSubKey(IsServerVdiRegistryPath))
                {
                    if (value == true)
                    {
                        RegistryUtilities.SetRegValue(IsServerVdiRegistryPath, "ServerVDI", 1, RegistryValueKind.DWord);
                    }
                    else
                    {
                        RegistryUtilities.DeleteRegValue(IsServerVdiRegistryPath, "ServerVDI");
                    }
                }
            }
        }

        [XmlElement]
        public bool UserOverridenVirtualMachine { get; set; }

        [XmlElement]
        public bool UserOverridenPhysicalMachine { get; set; }

        [XmlElement]
        public bool IsVMWareVirtualMachine { get; set; }

        public bool InstallationResuming { get; set; }
        public Collection<string> ResumingGroups
        {
            get { return resumingGroups; }
        }

        /// <summary>
        /// Get-only collection: on read, XmlSerializer adds deserialized items into the existing
        /// instance instead of assigning a new one, which is why the constructor must create it.
        /// Items must be types the serializer knows, such as WizardState through the class-level
        /// XmlInclude.
        /// </summary>
        [XmlElement]

        public Collection<object> Metadata
        {
            get
            {
                return _metadata;
            }
        }

        [XmlElement]
        public bool NoReboot { get; set; }

        /// <summary>
        /// Reset sets this true together with VdaEnvironmentMode MasterImageMcs. ToString prints
        /// both only for the VDA installer.
        /// </summary>
        public bool MasterImage { get; set; }
        [XmlElement]
        public VdaEnvironment VdaEnvironmentMode { get; set; }

        [XmlElement]
        public InstallUIMode UIMode { get; set; }

        [XmlElement]
        public string LogPath { get; set; }
        [XmlElement]
        public bool VerboseLog { get; set; }

        [XmlElement]
        public bool DoNotEnableDesktopExperienceRole { get; set; }

        #region installation folders
        /// <summary>
        /// Excluded from XML, so a loaded object always carries the temp-folder value that Reset
        /// gave it, not the value from the process that saved it.
        /// </summary>
        [XmlIgnore]
        public string WorkingDirectory { get; set; }
        [XmlElement]
        public string InstallDirectory { get; set; }
        /// <summary>
        /// Derived on every read from InstallDirectory. Being get-only, it is not serialized.
        /// </summary>
        public string InstallDirectoryX86
        {
            get
            {
                return ApiUtilities.ConvertPathToProgramFilesX86(InstallDirectory);
            }
        }
        #endregion

        [XmlElement]
        public string SessionGuid { get; set; }

        [XmlElement]
        public string FarmGuid { get; set; }

        [XmlElement]
        public string ControllerNames { get; set; }

        /// <summary>
        /// GetProductOptionsHexString overwrites this on the shared
        /// InstallationEnvironment.UserPrefs object whenever ControllerNames is non-empty, then
        /// encodes it at position 39.
        /// </summary>
        public int NumControllerFailedToConnect { get; set; }

        /// <summary>
        /// Only values 1 through 15 reach the options string; any other value is encoded as '0'.
        /// </summary>
        public int ControllerAddressType { get; set; }

        [XmlElement]
        public int? WcfPort { get; set; }

        [XmlElement]
        public bool EnableUpl { get; set; }

        [XmlElement]
        public bool Upgrading { get; set; }

        /// <summary>
        /// The field is readonly, so this always returns the list created in the constructor, and
        /// Reset does not clear it. ToString prints its items' Name values, and
        /// GetProductOptionsHexString encodes its count.
        /// </summary>
        public IList<IInstallableComponentGroup> PreselectedComponents
        {
            get { return preselectedGroups; }
        }

        [XmlElement]
        public Collection<ComponentAlternatePath> ComponentAlternatePaths
        {
            get { return componentAlternatePaths; }
        }

        [XmlElement]
        public bool EnableRestore { get; set; }

        [XmlElement]
        public bool EnableRestoreCleanup { get; set; }

        [XmlElement]
        public bool RollbackPointExists { get; set; }

        [XmlElement]
        public bool RollbackAttempted { get; set; }

        [XmlElement]
        public bool ValidRestorePoint { get; set; }

        [XmlElement]
        public bool NoResume { get; set; }

        [XmlElement]
        public bool NoSplashScreen { get; set; }

        public Collection<string> ExcludeComponentsList
        {
            get { return this.excludeComponentsList; }
        }

        public Collection<string> ValidExcludeComponentsList
        {
            get { return this.validExcludeComponentsList; }
        }

        public Collection<string> IncludeAdditionalComponentsList
        {
            get { return this.includeAdditionalComponentsList; }
        }

        public Collection<string> ValidIncludeAdditionalComponentsList
        {
            get { return this.validIncludeAdditionalComponentsList; }
        }

        public Collection<string> VdaServiceStartType
        {
            get
            {
                return this.vdaServiceStartType;
            }
        }

        public Collection<string> WuauservServiceStartType
        {
            get
            {
                return this.wuauservServiceStartType;
            }
        }

        public Collection<string> EdgeupdateServiceStartType
        {
            get
            {
                return this.edgeupdateServiceStartType;
            }
        }

        public Collection<string> MsiResult
        {
            get
            {
                return this.msiResult;
            }
        }

        /// <summary>
        /// Reset copies the static MetaInstallerApplication.ApplicationType into this. An object
        /// read from XML keeps the saved value, because the file's value is applied after the
        /// constructor's Reset.
        /// </summary>
        [XmlElement]
        public MetaInstallerApplication.MetainstallerApplicationType ApplicationType { get; set; }

        [XmlElement]
        public int? ConnectorPort { get; set; }

        [XmlElement]
        public bool RetryRemoveVDA { get; set; }

        [XmlElement]
        public bool IsNewDirectorAvailable { get; set; }

        [XmlElement]
        public bool IsNewMonitoringServiceAvailable { get; set; }

        [XmlElement]
        public bool InstallMonitorNewFeatures { get; set; }

        [XmlElement]
        public string RendezvousProxyConfig { get; set; }

        [XmlElement]
        public bool AllowClientHostedAppsUrl { get; set; }

        [XmlElement]
        public WemInfrastructureType WemInfrastructure { get; set; }

        [XmlElement]
        public string WemCloudConnectors { get; set; }

        [XmlElement]
        public string WemServerNames { get; set; }

        [XmlElement]
        public string WemAgentPort { get; set; }

        [XmlElement]
        public string WemCachedDataSyncPort { get; set; }

        [XmlElement]
        public bool WemAddFirewallRules { get; set; }

        [XmlElement]
        public string WemAgentCacheLocation { get; set; }

        // Method to reset / initialize all fields to their default values. 
        public void Reset()
        {
            // Since this is initialization method, working directory and install directory will be initialized here.
            WorkingDirectory = Path.Combine(Path.GetTempPath(), @"Obrotro\XenDesktop Installer\");
            // Both folders are rebuilt from environment paths on every Reset, overwriting any
            // values a caller set.
            InstallDirectory = Path.Combine(ApiUtilities.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro");
            // _metadata is the only collection Reset empties; the exclude, include, preselected
            // and service lists keep their entries.
            this._metadata.Clear();
            InstallationResuming = false;

            EnableUpl = false;

            // the default values for below 2 are opposite of each other
            // 1. support the install option to skip the pre-req stuff in cmdline installer.
            // 2. but the reason for not implementing this option for GUI installer was to make
            //      the cmdline installer default options consistent with the GUI installer.
            InstallSqlServer = !NoPrerequisites;
            // Order matters: the line above reads NoPrerequisites before this line clears it. On
            // the first Reset from the constructor NoPrerequisites is still false, so
            // InstallSqlServer becomes true. On a later Reset with NoPrerequisites true,
            // InstallSqlServer becomes false and NoPrerequisites then returns to false.
            NoPrerequisites = false;

            MasterImage = true;
            // The integer value of this mode is what GetProductOptionsHexString encodes at
            // position 19 for the VDA installer.
            VdaEnvironmentMode = VdaEnvironment.MasterImageMcs;

            UserOverridenVirtualMachine = false;
            UserOverridenPhysicalMachine = false;

            InstallRemoteAssistance = true;

            PostInstallTask = string.Empty;

            DisableOSCheck = false;

            IgnoreDBCheckFailure = false;
            IgnoreHWCheckFailure = false;

            ApplicationType = MetaInstallerApplication.ApplicationType;
            ConnectorPort = 443;
            InstallSRPolicyConsole = true;
            InstallSRServer = true;
            InstallSRLogging = true;
            InstallSRDatabase = true;

            EnableSRLogging = true;
            EnableForcedSRLogging = true;
            SRProtocolForAgent = "HTTPS";
            SRPortForAgent = "443";
            EnableSRAzureADSupportForAgent = false;

            // The default SR database names come from the Resources string table rather than
            // literals.
            SRDatabaseName = Resources.SRDefaultDbName;
            SRLoggingDatabaseName = Resources.SRDefaultLoggingDbName;
            EnableSQLServerAuthentication = false;
            IgnoreSiteTestFailure = false;

            RendezvousProxyConfig = string.Empty;
            InstallMonitorNewFeatures = false;
        }

        /// <summary>
        /// Writes a header naming the stage, then the full ToString dump, as two separate trace
        /// messages. Building the dump reads IsHdxMsiUpgrade for the VDA installer, so that case
        /// needs the product registry path to resolve.
        /// </summary>
        public void LogAllUserPreferences(string stage)
        {
            Log.TraceMsg("Current User Preferences follows state: {0}", stage);
            Log.TraceMsg(this.ToString());
        }

        // Method to write the user preferences to the xml file. 
        public static bool WriteToXmlFile(UserPreferences preferences, string filePath)
        {
            // Becomes true only after Serialize returns. Every failure leaves through the rethrow
            // in the catch, so callers get either true or an exception.
            bool writeStatus = false;
            TextWriter writer = null;
            try
            {
                // Create the target directory if it does not exist
                string targetDirectory = Path.GetDirectoryName(filePath);

                // GetDirectoryName returns null when filePath is null or a root path. That case
                // becomes a MetaInstallerException, which the catch below logs and rethrows like
                // any other error.
                if (targetDirectory == null)
                {
                    throw new MetaInstallerException(
                                                       String.Format(CultureInfo.CurrentCulture,
                                                       Resources.PathNotFound, filePath), "SourcePathNotFound");
                }
                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }
                // A StreamWriter opened on a path creates the file or overwrites an existing one,
                // writing UTF-8.
                writer = new StreamWriter(filePath);
                // Serialization reads every serialized property, including the registry-backed
                // ones, so the registry must be reachable for the write to succeed.
                XmlSerializer serializer = new XmlSerializer(typeof(UserPreferences));
                serializer.Serialize(writer, preferences); // Write the serialized object using the XmlSerializer
                writeStatus = true;

            }
            catch (Exception ex)
            {
                // Logs the full exception, stack trace included; the bare throw then rethrows it
                // with its original stack intact.
                Log.TraceErr("An error occurred whilst attempting to write user preferences to file. {0}", ex.ToString());
                throw;
            }
            finally
            {
                // Closing in finally releases the file handle on both the success and the
                // exception path.
                if (writer != null)
                {
                    writer.Close();
                }
            }
            return writeStatus;
        }

        //Method to read the user preferences from an xml file.
        public static UserPreferences ReadFromXmlFile(string filePath)
        {
            // FileMode.Open makes a missing file throw FileNotFoundException, which is logged and
            // rethrown; this method has no fallback to defaults.
            FileStream reader = null;
            UserPreferences preferences = null;
            try
            {
                reader = new FileStream(filePath, System.IO.FileMode.Open, FileAccess.Read);
                XmlSerializer serializer = new XmlSerializer(typeof(UserPreferences));
                // Deserialize builds the object through the constructor, so the Reset defaults
                // apply first and the file's values follow. The setters of IsHdxMsiUpgrade and
                // IsServerVdi run for their elements and change the registry.
                preferences = (UserPreferences)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                // Logs only ex.Message, while the write path logs the whole exception.
                Log.TraceErr("Unable to read user preferences from '{0}'. {1}", filePath, ex.Message);
                throw;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();

                }
            }
            return preferences;
        }
        #endregion

        /// <summary>
        /// Builds the trace dump: common fields first, then sections chosen by
        /// InstallationEnvironment.Manager.ProductName and CoreUtilities.IsVdaMetaInstaller, then
        /// the component lists that have entries. The checks are independent ifs, so the VDA
        /// section can appear alongside a product section.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ShowUI = " + ShowUI.ToString());
            sb.AppendLine("NoReboot = " + NoReboot.ToString());
            sb.AppendLine("NoPrerequisites = " + NoPrerequisites.ToString());
            sb.AppendLine("OnlyPrerequisites = " + OnlyPrerequisites.ToString());
            sb.AppendLine("UIMode = " + UIMode.ToString());
            sb.AppendLine("LogPath = " + LogPath);
            sb.AppendLine("VerboseLog = " + VerboseLog.ToString());
            sb.AppendLine("WorkingDirectory = " + WorkingDirectory);
            sb.AppendLine("InstallDirectory = " + InstallDirectory);
            sb.AppendLine("CDRoot = " + CDRoot);
            sb.AppendLine("InstallationResuming = " + InstallationResuming.ToString());
            sb.AppendLine("ChangeFirewall = " + ChangeFirewall.ToString());
            sb.AppendLine("ConfigureRemoteAssistance = " + ConfigureRemoteAssistance.ToString());
            sb.AppendLine("InstallRemoteAssistance = " + InstallRemoteAssistance.ToString());
            sb.AppendLine("IsVirtualMachine = " + IsVirtualMachine.ToString());
            sb.AppendLine("IsVMWareVirtualMachine = " + IsVMWareVirtualMachine.ToString());
            sb.AppendLine("ControllerNames = " + ControllerNames);
            // A null WcfPort, like a null ConnectorPort below, prints as an empty value, because
            // ToString on an empty Nullable returns an empty string.
            sb.AppendLine("WcfPort = " + WcfPort.ToString());
            sb.AppendLine("DoNotEnableDesktopExperience = " + DoNotEnableDesktopExperienceRole.ToString());
            sb.AppendLine("User overriden virtual machine = " + UserOverridenVirtualMachine.ToString());
            sb.AppendLine("User overriden physical machine = " + UserOverridenPhysicalMachine.ToString());
            sb.AppendLine("NoResume = " + NoResume.ToString());
            sb.AppendLine("EnableRestore:" + EnableRestore.ToString() + "  EnableRestoreCleanup:" + EnableRestoreCleanup.ToString());
            sb.AppendLine("RollbackPointExists = " + RollbackPointExists.ToString());
            sb.AppendLine("ValidRestorePoint = " + ValidRestorePoint.ToString());
            sb.AppendLine("Support Unknown OS = " + DisableOSCheck.ToString());
            sb.AppendLine("Ignore HW Check Failure = " + IgnoreHWCheckFailure.ToString());
            // An unset SendExperienceMetrics prints False, the same as an explicit false.
            sb.AppendLine("Send Experience Metrics CIS Upload = " + SendExperienceMetrics.GetValueOrDefault().ToString());
            sb.AppendLine("Application Type = " + ApplicationType.ToString());
            sb.AppendLine("Connector HTTPS Port = " + ConnectorPort.ToString());

            if (InstallationEnvironment.Manager.ProductName == ProductName.Server)
            {
                sb.AppendLine("Ignore Site Test Failure = " + IgnoreSiteTestFailure.ToString());
                sb.AppendLine("Ignore DB Check Failure = " + IgnoreDBCheckFailure.ToString());
                sb.AppendLine("Install Director Latest features = " + InstallMonitorNewFeatures.ToString());
            }
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                sb.AppendLine("MasterImage = " + MasterImage.ToString());
                sb.AppendLine("VdaEnvironmentMode = " + VdaEnvironmentMode.ToString());

                sb.AppendLine("FarmGuid = " + FarmGuid);
                sb.AppendLine("EnableUPL = " + EnableUpl.ToString());
                sb.AppendLine("ConfigureUdpPorts = " + ConfigureUdpPorts.ToString());
                sb.AppendLine("ConfigureHdxUdpPorts = " + ConfigureHdxUdpPorts.ToString());
                sb.AppendLine("ConfigureHdxTlsDtlsPorts = " + ConfigureHdxTlsDtlsPorts.ToString());
                sb.AppendLine("ConfigureScreenSharingPorts = " + ConfigureScreenSharingPorts.ToString());
                // Reading IsHdxMsiUpgrade here queries the registry.
                sb.AppendLine("IsHdxMsiUpgrade = " + IsHdxMsiUpgrade.ToString());
                sb.AppendLine("CoreHdxDomainMsiUpgrading = " + CoreHdxDomainMsiUpgrading.ToString());
                sb.AppendLine("RemovePvdAck = " + RemovePvdAck.ToString());
                sb.AppendLine("RemoveAppDiskAck = " + RemoveAppDiskAck.ToString());
                sb.AppendLine("RendezvousProxyConfig = " + RendezvousProxyConfig);
                sb.AppendLine("SkipDisableWindowsUpdateService = " + SkipDisableWindowsUpdateService.ToString());
                sb.AppendLine("SkipHdxDriverCheck = " + SkipHdxDriverCheck.ToString());
                sb.AppendLine("OptionalComponentAPPvComponent = " + OptionalComponentAPPvComponent.ToString());
                sb.AppendLine("OptionalComponentMcsIoComponent = " + OptionalComponentMcsIoComponent.ToString());
                sb.AppendLine("OptionalComponentVdaUpgradeAgentComponent = " + OptionalComponentVdaUpgradeAgentComponent.ToString());
                sb.AppendLine("OptionalComponentUplComponent = " + OptionalComponentUplComponent.ToString());
                sb.AppendLine("OptionalComponentUpmComponent = " + OptionalComponentUpmComponent.ToString());
                sb.AppendLine("OptionalComponentUpmVdaPluginComponent = " + OptionalComponentUpmVdaPluginComponent.ToString());
                sb.AppendLine("OptionalComponentRendezvousV2 = " + OptionalComponentRendezvousV2.ToString());
                sb.AppendLine("OptionalComponentCtxBackup = " + OptionalComponentCtxBackup.ToString());
                sb.AppendLine("MsiResult = " + string.Join(", ", MsiResult));
            }
            if (InstallationEnvironment.Manager.ProductName == ProductName.SR)
            {
                sb.AppendLine("InstallSRPolicyConsole = " + InstallSRPolicyConsole.ToString());
                sb.AppendLine("InstallSRServer = " + InstallSRServer.ToString());
                sb.AppendLine("InstallSRLogging = " + InstallSRLogging.ToString());
                sb.AppendLine("InstallSRDatabase = " + InstallSRDatabase.ToString());
                sb.AppendLine("SRDatabaseInstanceName = " + SRDatabaseInstanceName);
                sb.AppendLine("SRDatabaseName = " + SRDatabaseName);
                sb.AppendLine("SRDatabaseFailoverPartner = " + SRDatabaseFailoverPartner);
                sb.AppendLine("SRLoggingDatabaseName = " + SRLoggingDatabaseName);
                sb.AppendLine("SRLoggingDatabaseFailoverPartner = " + SRLoggingDatabaseFailoverPartner);
                sb.AppendLine("EnableSRLogging = " + EnableSRLogging.ToString());
                sb.AppendLine("EnableForcedSRLogging = " + EnableForcedSRLogging.ToString());
                sb.AppendLine("SRServerNameForAgent = " + SRServerNameForAgent);
                sb.AppendLine("SRProtocolForAgent = " + SRProtocolForAgent);
                sb.AppendLine("SRPortForAgent = " + SRPortForAgent);
                sb.AppendLine("EnableSRAzureADSupportForAgent = " + EnableSRAzureADSupportForAgent.ToString());
                // SRSQLUserName is printed only when SQL Server authentication is on.
                if (EnableSQLServerAuthentication)
                {
                    sb.AppendLine("SRSQLUserName = " + SRSQLUserName);
                }
            }
            if(InstallationEnvironment.Manager.ProductName == ProductName.PrintServer)
            {
                sb.AppendLine("ConfigureUpsServerPrinterPorts = " + ConfigureUpsServerPrinterPorts.ToString());
            }

            if (InstallationEnvironment.Manager.ProductName == ProductName.SPA)
            {
                sb.AppendLine("ConfigureSPAPorts = " + ConfigureSPAPorts.ToString());
            }

            // Each list line is written only when the list has entries, so an empty list leaves no
            // line, unlike MsiResult above.
            if (this.ExcludeComponentsList.Count > 0)
            {
                sb.Append("Excluded components: ");
                sb.AppendLine(string.Join(", ", this.ExcludeComponentsList.Select(x => x).ToArray()));
            }
            if (this.IncludeAdditionalComponentsList.Count > 0)
            {
                sb.Append("Include additional components: ");
                sb.AppendLine(string.Join(", ", this.IncludeAdditionalComponentsList.Select(x => x).ToArray()));
            }
            // Preselected components are shown by their Name.
            if (this.PreselectedComponents.Count > 0)
            {
                sb.Append("Preselected components: ");
                sb.AppendLine(string.Join(", ", this.PreselectedComponents.Select(x => x.Name).ToArray()));
            }
            if (this.VdaServiceStartType.Count > 0)
            {
                sb.Append("Vda Service Start Type: ");
                sb.AppendLine(string.Join(", ", this.VdaServiceStartType.Select(x => x).ToArray()));
            }
            if (this.WuauservServiceStartType.Count > 0)
            {
                sb.Append("Wuauserv Service Start Type: ");
                sb.AppendLine(string.Join(", ", this.WuauservServiceStartType.Select(x => x).ToArray()));
            }
            if (this.EdgeupdateServiceStartType.Count > 0)
            {
                sb.Append("Edge Update Service Start Type: ");
                sb.AppendLine(string.Join(", ", this.EdgeupdateServiceStartType.Select(x => x).ToArray()));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a fixed-layout string in which each position carries one option. Some positions
        /// hold a character that Utils.GetHexChar makes from four flags, some hold counts, and
        /// product-specific positions are filled only for the matching product. It also probes each
        /// listed controller over the network and stores the failure count, so calling it is slow
        /// and changes NumControllerFailedToConnect.
        /// </summary>
        public string GetProductOptionsHexString()
        {
            // Positions not assigned below keep this template's '0' or '=' character.
            char[] chararray = "0x00====00000000================================================".ToCharArray();
            try
            {
                // Each GetHexChar call takes four flags in a fixed order; reordering an array
                // changes the meaning of that position.
                chararray[8] = Utils.GetHexChar(new bool[4] { this.NoReboot, this.NoPrerequisites, this.NoResume, this.OnlyPrerequisites });
                chararray[9] = Utils.GetHexChar(new bool[4] { this.ChangeFirewall, this.InstallRemoteAssistance, false, false });
                chararray[10] = Utils.GetHexChar(new bool[4] { this.IsVMWareVirtualMachine, false, false, false });
                chararray[11] = Utils.GetHexChar(new bool[4] { !this.EnableRestore, this.RollbackAttempted, false, false });
                // Reads ControllerNames from, and writes the failure count to, the shared
                // InstallationEnvironment.UserPrefs rather than this. Those values therefore come
                // from that object even when the method is called on another instance.
                if (string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
                {
                    chararray[16] = '0';
                }
                else
                {
                    // Splitting on single spaces keeps empty entries. For example, "dc1  dc2" with
                    // two spaces gives three entries: it counts as 3 at position 16, while only
                    // the two names are probed.
                    string[] result = MetaInstaller.InstallationEnvironment.UserPrefs.ControllerNames.Split(' ');
                    if (result.Length < 16)
                    {
                        // Counts up to 15 map through the table by index, e.g. 3 gives '3' and 12
                        // gives 'C'.
                        chararray[16] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ["[result.Length];
                    }
                    else
                    {
                        // From 16 upward the count becomes a character by adding 55, which
                        // continues the same letters: 16 gives 71, 'G', and 20 gives 'K'.
                        chararray[16] = (char)(result.Length + 55);
                    }
                    // Set to zero before the loop, so repeated calls recount rather than
                    // accumulate.
                    InstallationEnvironment.UserPrefs.NumControllerFailedToConnect = 0;
                    foreach (string controller in result)
                    {
                        string errorMessage;
                        // Each non-empty name is tested on port 80 through
                        // CoreUtilities.TestAddressWcf. Any result other than ControllerFound
                        // counts as a failure.
                        if ((!string.IsNullOrEmpty(controller)) && MetaInstaller.CoreUtilities.TestAddressWcf(controller, 80, out errorMessage, false) != CoreUtilities.TestAddressResult.ControllerFound)
                        {
                            InstallationEnvironment.UserPrefs.NumControllerFailedToConnect++;
                        }
                    }
                }

                // A zero count is written as '0' directly; non-zero counts go through
                // Utils.AsciiChar. The include and preselected counts below follow the same rule.
                if (this.ExcludeComponentsList.Count > 0)
                {
                    chararray[17] = Utils.AsciiChar(this.ExcludeComponentsList.Count);
                }
                else
                {
                    chararray[17] = '0';
                }

                if (this.IncludeAdditionalComponentsList.Count > 0)
                {
                    chararray[18] = Utils.AsciiChar(this.IncludeAdditionalComponentsList.Count);
                }
                else
                {
                    chararray[18] = '0';
                }

                if (this.PreselectedComponents.Count > 0)
                {
                    chararray[19] = Utils.AsciiChar(this.PreselectedComponents.Count);
                }
                else
                {
                    chararray[19] = '0';
                }

                // VDA-only positions run from 19 to 28; position 25 is always '0' in this branch.
                if (CoreUtilities.IsVdaMetaInstaller)
                {
                    // The enum's integer value indexes the table, e.g. 2 gives '2'. A value past
                    // the table's last index throws IndexOutOfRangeException, which the catch
                    // below absorbs, leaving later positions at their template characters.
                    chararray[19] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ["[(int)this.VdaEnvironmentMode];
                    chararray[20] = Utils.GetHexChar(new bool[4] { this.IsServerVdi, false, false, false });
                    chararray[21] = Utils.GetHexChar(new bool[4] { this.ConfigureRemoteAssistance, this.DoNotEnableDesktopExperienceRole, false, false });
                    chararray[22] = Utils.GetHexChar(new bool[4] { this.IsVirtualMachine, false, this.UserOverridenVirtualMachine, this.UserOverridenPhysicalMachine });
                    chararray[23] = Utils.GetHexChar(new bool[4] { this.ConfigureUdpPorts, this.ConfigureScreenSharingPorts, this.ConfigureHdxUdpPorts, this.ConfigureHdxTlsDtlsPorts });
                    chararray[24] = Utils.GetHexChar(new bool[4] { false, false, false, this.EnableUpl });
                    chararray[25] = '0';
                    chararray[26] = Utils.GetHexChar(new bool[4] { this.OptionalComponentAPPvComponent, false, false, false });
                    chararray[27] = Utils.GetHexChar(new bool[4] { this.OptionalComponentUpmComponent, this.OptionalComponentUpmVdaPluginComponent, false, false });
                    chararray[28] = Utils.GetHexChar(new bool[4] { this.OptionalComponentVdaUpgradeAgentComponent, this.OptionalComponentRendezvousV2, this.OptionalComponentCtxBackup, false });
                }
                // The Server and PrintServer products share positions 32 and 33; for other
                // products they stay '='.
                if (InstallationEnvironment.Manager.ProductName == ProductName.Server || InstallationEnvironment.Manager.ProductName == ProductName.PrintServer)
                {
                    chararray[32] = Utils.GetHexChar(new bool[4] { this.InstallSqlServer, false, false, false });
                    chararray[33] = Utils.GetHexChar(new bool[4] { this.IgnoreSiteTestFailure, false, false, false });
                }
                if (InstallationEnvironment.Manager.ProductName == ProductName.SR)
                {
                    chararray[36] = Utils.GetHexChar(new bool[4] { this.InstallSRPolicyConsole, this.InstallSRServer, this.InstallSRDatabase, this.InstallSRLogging });
                }
                // Both 0 and out-of-range values produce '0'; for example 3 gives '3' and 20 gives
                // '0'.
                if (this.ControllerAddressType > 0 && this.ControllerAddressType < 16)
                {
                    chararray[38] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ["[this.ControllerAddressType];
                }
                else
                {
                    chararray[38] = '0';
                }
                // Failure counts from 0 to 70 go through Utils.AsciiChar; a negative count, or one
                // of 71 or more, is marked with '!'.
                if (this.NumControllerFailedToConnect >= 0 && this.NumControllerFailedToConnect < 71)
                {
                    chararray[39] = Utils.AsciiChar(this.NumControllerFailedToConnect);
                }
                else
                {
                    chararray[39] = '!';
                }
            }
            catch (System.Exception)
            {
            }
            // The catch above discards any exception. Positions filled before it keep their values
            // and the rest keep the template, so a string of the template's length is always
            // returned.
            return new string(chararray);
        }
    }

}
