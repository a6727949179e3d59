/*
 * Runs the StoreFront setup executable from the media itself instead of going through the MSI base
 * class. AlreadyInstalled and AVersionIsInstalled answer from the Windows uninstall registry
 * entry, the media version and the build numbers. Both cache their answer in nullable fields,
 * which Install and Remove clear so the next query re-reads the machine. Install and Remove each
 * run a process with -silent and a timestamped -logfile and record an analytics event. Failures
 * become a ComponentInstallException, built by ProcessStorefrontFailure from a JSON error file
 * named after the log. ErrorSF is the shape of that JSON file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Utilities;
using HdxAnalytics = Obrotro.MetaInstaller.Analytics;
using Xml = System.Xml;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Data contract for the JSON error file; the DataMember names are the JSON keys.
    /// ProcessStorefrontFailure reads Message, MsiLogFile and InstallMode, while Code is carried
    /// but not read there.
    /// </summary>
    [DataContract]
    public class ErrorSF
    {
        [DataMember(Name = "errorMessage")]
        public string Message { get; set; }

        [DataMember(Name = "errorCode")]
        public string Code { get; set; }

        [DataMember(Name = "errorLogFile")]
        public string MsiLogFile { get; set; }

        [DataMember(Name = "mode")]
        public string InstallMode { get; set; }
    } 

    public sealed class StoreFrontComponent : InstallableComponent
    {
        /// <summary>
        /// Uninstall registry entry: its DisplayVersion value shows that a copy is installed, and
        /// its UninstallString value gives the program that Remove runs.
        /// </summary>
        private const string StoreFrontWinUninstallRegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{79FFED9F-5F4C-4BEC-B86E-6CD532CEC46D}";
        private const string DisplayVersionKeyName = "DisplayVersion";
        private const string UninstallStringKeyName = "UninstallString";
        private const string StoreFrontInstallerExeName = @"StoreFront\ObrotroStoreFront-x64.exe";
        private const string WiUpgradeCode = "{6D776606-160F-428F-8852-BDFBEC55CDB9}";
        /// <summary>
        /// Its ProductVersion value is compared with the installer's file ProductVersion when the
        /// media is newer than the installed copy.
        /// </summary>
        private const string StoreFrontMetaInstallerRegistryKeyPath = @"SOFTWARE\Obrotro\Roles\DeliveryServicesRole\DeliveryServices\DeliveryServicesPkg";
        private const string ProductVersionKeyName = "ProductVersion";
        private const string StoreFrontManagementRegKey = @"SOFTWARE\Obrotro\DeliveryServicesManagement";
        private const string StoreFrontInstallRegKey = @"SOFTWARE\Obrotro\DeliveryServices";
        private const string InstallDirKeyName = "InstallDir";
        private const string DefaultLogFilePath = @"Windows\Temp\StoreFront";
        private const string DefaultLogFilePrefix = "Obrotro-DeliveryServicesSetupConsole-";
        private const string DefaultTroubleshootingArticle = "https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html";

        /// <summary>
        /// Detection caches, where null means not yet computed. Install and Remove reset both to
        /// null so the next read queries the machine again.
        /// </summary>
        private Nullable<bool> _alreadyInstalled;

        private Nullable<bool> _aVersionIsInstalled;

        /// <summary>
        /// Full path of the setup executable under InstallationEnvironment.CDRoot. Install runs it,
        /// and AlreadyInstalled reads its file version.
        /// </summary>
        public static string StoreFrontInstallerPath => Path.Combine(InstallationEnvironment.CDRoot, StoreFrontInstallerExeName);

        private static string StoreFrontInstalledPath => GetInstallDirectory(StoreFrontInstallRegKey, InstallDirKeyName);

		private static string StoreFrontManagementInstalledPath => GetInstallDirectory(StoreFrontManagementRegKey, InstallDirKeyName);

        // The system drive's root (C:\); where the runtime answers no system folder (Mono off
        // Windows), the folder holding Windows' known folder.
        private static string DefaultLogDrive => Environment.SystemDirectory.Length > 0 ? Path.GetPathRoot(Environment.SystemDirectory) : Path.GetDirectoryName(ApiUtilities.GetFolderPath(Environment.SpecialFolder.Windows)) + Path.DirectorySeparatorChar;

        #region constructor
        public StoreFrontComponent(InstallationManager manager)
            : base(manager)
        {
        }
        #endregion

        #region helpers

        private static string GetInstallDirectory(string key, string keyName)
        {
            return RegistryUtilities.GetRegValue(key, keyName) as string ?? string.Empty;
        }

        #endregion

        #region InstallableComponent overrides
        public override string Name => Properties.NonLocalizedResources.ComponentStoreFront;

        public override bool AlreadyInstalled
        {
            get
            {
                if (_alreadyInstalled.HasValue) 
                {
                    return _alreadyInstalled.Value; 
                }

                // Setting false first means that a missing registry value, or any exception taken
                // by the general handler below, leaves the answer false.
                _alreadyInstalled = false;

                object registryValue = RegistryUtilities.GetRegValue(StoreFrontWinUninstallRegKey, DisplayVersionKeyName);
                if (registryValue == null)
                {
                    return _alreadyInstalled.Value;
                }

                try
                {
                    var installedVersion = new Version((String)registryValue);
                    var stackMediaVersion = MetaInstallerComponent.GetMediaVersion(true);
                    if (stackMediaVersion != null)
                    {
                        Log.TraceMsg("Found media version {0}", stackMediaVersion.ToString());

                        // Revision is zeroed on both sides so only Major, Minor and Build decide.
                        // A two-part string such as 7.2 has Build -1, which this constructor
                        // rejects, so it ends in the general catch with false.
                        var mediaVersion = new Version(stackMediaVersion.Major, stackMediaVersion.Minor, stackMediaVersion.Build, 0);
                        var installVerion = new Version(installedVersion.Major, installedVersion.Minor, installedVersion.Build, 0);

                        // CompareTo <= 0 means the media is not newer than the installed copy.
                        if (mediaVersion.CompareTo(installVerion) <= 0)
                        {
                            Log.TraceMsg("StoreFront version {0} is already installed", installedVersion.ToString());
                            _alreadyInstalled = true;
                        }
                        else
                        {
                            Log.TraceMsg("Found older StoreFront version {0}, checking SF build numbers", installedVersion.ToString());

                            // The media is newer, so build numbers decide. GetVersionInfo throws
                            // FileNotFoundException when the executable is missing, and the
                            // handler below reports that and treats the component as installed.
                            FileVersionInfo sfFileVersion = FileVersionInfo.GetVersionInfo(StoreFrontInstallerPath);
                            //If product version sf installer is available, compare the old and new build versions. 
                            //If match, make sf installation is skipped.
                            if (sfFileVersion != null)
                            {
                                Version sfInstallerBuildVersion = new Version(sfFileVersion.ProductVersion);
                                Log.TraceMsg("StoreFront Installer Build Version {0}", sfInstallerBuildVersion);

                                string sfRegisteredBuildVersion = RegistryUtilities.GetRegValue(StoreFrontMetaInstallerRegistryKeyPath, ProductVersionKeyName) as string;
                                if (sfRegisteredBuildVersion != null)
                                {
                                    Version sfRegisterMetaBuildVersion = new Version(sfRegisteredBuildVersion);
                                    // It counts as installed only if the build registered under
                                    // the meta-installer key is at least the installer's
                                    // ProductVersion. A missing registry value leaves the answer
                                    // false, so setup runs.
                                    if (sfRegisterMetaBuildVersion >= sfInstallerBuildVersion)
                                    {
                                        Log.TraceMsg("StoreFront build version {0} is already installed", sfRegisterMetaBuildVersion);
                                        _alreadyInstalled = true;
                                    }
                                    else
                                    {
                                        Log.TraceMsg("StoreFront build version {0}, will be updated", sfRegisterMetaBuildVersion);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.TraceMsg("Unable to determine product media version due to missing ProductVersion.txt", Array.Empty<object>());
                        // With no media version the component is treated as installed, so it is
                        // skipped.
                        _alreadyInstalled = true;
                    }
                }
                catch (FileNotFoundException)
                {
                    // A missing media file is reported, and the component is marked installed so
                    // setup is not attempted.
                    CoreUtilities.ReportMissingMediaFile(StoreFrontInstallerPath, String.Empty);
                    _alreadyInstalled = true;

                }
                catch (Exception ex)
                {
                    // Any other error is reported, and the cached value stays false.
                    CoreUtilities.ReportError(ex);
                }

                return _alreadyInstalled.Value;
            }
        }

        /// <summary>
        /// The uninstall-entry result is cached. While that result is false during an upgrade, the
        /// MSI query below runs again on each read; a true result from it is cached.
        /// </summary>
        public override bool AVersionIsInstalled
        {
            get
            {
                if (!_aVersionIsInstalled.HasValue)
                {
                    _aVersionIsInstalled = RegistryUtilities.GetRegValue(StoreFrontWinUninstallRegKey, DisplayVersionKeyName) != null;
                }

                // if upgrading, then replace WI with SF only if the machine already has WI 
                if (!_aVersionIsInstalled.GetValueOrDefault() && InstallationEnvironment.Upgrading)
                {
                    // Any installed version between MsiVersion.Min and MsiVersion.Max under
                    // WiUpgradeCode counts.
                    _aVersionIsInstalled = Msi.IsUpgradeCodeInstalled(WiUpgradeCode, MsiVersion.Min, MsiVersion.Max);
                    if (_aVersionIsInstalled.GetValueOrDefault())
                    {
                        Log.TraceMsg("WebInterface found on the machine, will install StoreFront during upgrade", Array.Empty<object>());
                    }
                }

                return _aVersionIsInstalled.GetValueOrDefault();
            }
        }

        public override double InstallCost => 352.3894666666667;

        public override double ConfigureCost => 0.00103333333333333;

        public override double UninstallCost => 0.0;

        /// <summary>
        /// Allowed on a server OS only, unlike the MSI components here that also allow workstation
        /// systems.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return CoreUtilities.IsServerOS && base.CanInstallOnThisMachine();
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent<DotNet48Component>());
            Dependencies.Add(Manager.GetComponent<IisComponent>());
        }

        /// <summary>
        /// Runs the UninstallString command with -silent and a timestamped -logfile, then maps the
        /// exit code. 0 succeeds; ERROR_SUCCESS_REBOOT_REQUIRED records a lazy reboot; any other
        /// code, or a JSON error file named after the log, throws the exception built by
        /// ProcessStorefrontFailure.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            HdxAnalytics.PkgEvent hdxAnalyticsEvent = HdxAnalytics.Session.Controller.NewPkgEvent("SRVcomSF", "remove", GetType().Name);
            // Starts false; only the 0 and reboot exit codes set it to true.
            hdxAnalyticsEvent.Succeeded = false;

            // The caches are cleared before anything else, so detection re-reads the machine after
            // this call even if it returns early or throws.
            _aVersionIsInstalled = null;
            _alreadyInstalled = null;

            object uninstallCommand = RegistryUtilities.GetRegValue(StoreFrontWinUninstallRegKey, UninstallStringKeyName);
            if (uninstallCommand == null)
            {
                // Nothing is registered to uninstall, so no process is run.
                return;
            }

            // The whole UninstallString value is passed to RunProcessSync as the program, with the
            // arguments built below.
            string uninstallCommandString = (String)uninstallCommand;
            StringBuilder parms = new StringBuilder();
            parms.Append("-silent ");
            // Log lives under the system drive's Windows\Temp\StoreFront, e.g.
            // C:\Windows\Temp\StoreFront\Obrotro-DeliveryServicesSetupConsole-2020-01-05-9-07-03.txt.
            string logPath = DefaultLogDrive + DefaultLogFilePath;
            string logFile = DefaultLogFilePrefix + DateTime.Now.ToString("yyyy-MM-dd-H-mm-ss", CultureInfo.InvariantCulture) + ".txt";
            string storefrontLogFile = Path.Combine(logPath, logFile);

            parms.Append(" -logfile \"");
            parms.Append(storefrontLogFile);
            parms.Append("\"");

            string uninstallCommandLine = parms.ToString();
            Log.TraceMsg("About to remove StoreFront with parameters: {0}", uninstallCommandLine);

            ComponentInstallException cie = new ComponentInstallException();

            Int32 returnCode;
            try
            {
                returnCode = CoreUtilities.RunProcessSync(uninstallCommandString, uninstallCommandLine);
                hdxAnalyticsEvent.ReturnCode = returnCode;
            }
            catch (Exception ex)
            {
                Log.TraceErr(ex.Message, Array.Empty<object>());
                // A non-zero HResult is recorded as the event code; otherwise the exception's hash
                // code is used, tagged exchash.
                if (ex.HResult != 0)
                {
                    HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, ex.HResult, "exception:" + ex.Message, false);
                }
                else
                {
                    HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, ex.GetHashCode(), "exchash:" + ex.Message, false);
                }

                // A failure to run the process gets the default reason, the troubleshooting
                // article and the expected log path; the JSON file is not consulted.
                cie.ComponentFailureReason = Properties.Resources.StorefrontFailureDefaultMessage;
                cie.ComponentFailureArticleLink = DefaultTroubleshootingArticle;
                cie.ComponentLog = storefrontLogFile;

                throw cie;
            }

            if (returnCode == 0)
            {
                hdxAnalyticsEvent.Succeeded = true;
                HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, returnCode, "success");
                return;
            }
            else if (returnCode == SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED)
            {
                // A reboot request still counts as success but does not return, so the JSON check
                // below can still turn it into a failure.
                context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                hdxAnalyticsEvent.Succeeded = true;
                HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, returnCode, "success reboot");
                Log.TraceMsg("StoreFront has been removed and has requested a reboot to complete uninstallation.", Array.Empty<object>());
            }

            // Reached only with the reboot code or a failing code. A file with the log's name and
            // .json in place of .txt turns even the reboot case into a failure.
            if (File.Exists(Path.ChangeExtension(storefrontLogFile, "json")) ||
                (returnCode != 0 && returnCode != SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED))
            {
                HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, returnCode, "failed remove", false);
                cie = ProcessStorefrontFailure(storefrontLogFile);
                throw cie;
            }
        }

        /// <summary>
        /// Runs the setup executable from the media and handles its exit code and exceptions the
        /// same way Remove does. The detection caches are cleared only after the process has run,
        /// so an exception while running it leaves them unchanged.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            HdxAnalytics.PkgEvent hdxAnalyticsEvent = HdxAnalytics.Session.Controller.NewPkgEvent("SRVcomSF", "instal", GetType().Name);
            hdxAnalyticsEvent.Succeeded = false;

            StringBuilder parms = new StringBuilder();

            parms.Append("-silent ");
            // -WINDOWS_CLIENT points the setup at the client executable in the layout, quoted
            // because that path contains spaces.
            parms.Append("-WINDOWS_CLIENT \"");
            parms.Append(Path.Combine(InstallationEnvironment.LayoutRoot, @"Obrotro Receiver and Plug-ins\Windows\Receiver\ObrotroWorkspaceApp.exe"));
            parms.Append("\"");

            // An install directory chosen by the user is passed as -INSTALLDIR with \Receiver
            // StoreFront appended, so D:\Apps becomes D:\Apps\Receiver StoreFront; with no choice,
            // no -INSTALLDIR is passed.
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.InstallDirectory))
            {
                parms.Append(" -INSTALLDIR \"");
                parms.Append(InstallationEnvironment.UserPrefs.InstallDirectory + "\\Receiver StoreFront");
                parms.Append("\"");
            }

            string logPath = DefaultLogDrive + DefaultLogFilePath;
            // The timestamp has one-second resolution, so two runs within the same second share
            // one log name.
            string logFile = DefaultLogFilePrefix + DateTime.Now.ToString("yyyy-MM-dd-H-mm-ss", CultureInfo.InvariantCulture) + ".txt";
            string storefrontLogFile = Path.Combine(logPath, logFile);

            parms.Append(" -logfile \"");
            parms.Append(storefrontLogFile);
            parms.Append("\"");

            string commandLine = parms.ToString();
            Log.TraceMsg("About to install StoreFront with parameters: {0}", commandLine);

            ComponentInstallException cie = new ComponentInstallException();

            Int32 returnCode;
            try
            {
                returnCode = CoreUtilities.RunProcessSync(StoreFrontInstallerPath, commandLine);
                hdxAnalyticsEvent.ReturnCode = returnCode;
            }
            catch (Exception ex)
            {
                Log.TraceErr(ex.Message, Array.Empty<object>());
                if (ex.HResult != 0)
                {
                    HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, ex.HResult, "exception:" + ex.Message, false);
                }
                else
                {
                    HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, ex.GetHashCode(), "exchash:" + ex.Message, false);
                }

                cie.ComponentFailureReason = Properties.Resources.StorefrontFailureDefaultMessage;
                cie.ComponentFailureArticleLink = DefaultTroubleshootingArticle;
                cie.ComponentLog = storefrontLogFile;

                throw cie;
            }

            // Reset whatever the exit code, so AlreadyInstalled and AVersionIsInstalled check the
            // machine again.
            _aVersionIsInstalled = null;
            _alreadyInstalled = null;

            if (returnCode == 0)
            {
                hdxAnalyticsEvent.Succeeded = true;
                HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, returnCode, "success");
                return;
            }
            else if (returnCode == SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED)
            {
                context.RecordRebootEvent(RebootLevel.LazyReboot, Name);
                hdxAnalyticsEvent.Succeeded = true;
                HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, returnCode, "success reboot");
                Log.TraceMsg("StoreFront has been installed and has requested a reboot to complete installation.", Array.Empty<object>());
            }

            // As in Remove, a failing code, or the reboot code with a JSON error file present,
            // ends in the exception from ProcessStorefrontFailure.
            if (File.Exists(Path.ChangeExtension(storefrontLogFile, "json")) ||
                (returnCode != 0 && returnCode != SetupConstants.ERROR_SUCCESS_REBOOT_REQUIRED))
            {
                HdxAnalytics.Session.Controller.ClosePkgEvent(hdxAnalyticsEvent, returnCode, "failed install", false);
                cie = ProcessStorefrontFailure(storefrontLogFile);
                throw cie;
            }
        }

        /// <summary>
        /// Starts from defaults (the setup log, the troubleshooting article, the default reason)
        /// and refines them from the JSON error file when it exists. Its errorLogFile becomes the
        /// log and a non-empty errorMessage replaces the reason. If that MSI log exists and mode is
        /// not preinstall, the result of CoreUtilities.AnalyzeMsiLog is returned instead.
        /// </summary>
        public static ComponentInstallException ProcessStorefrontFailure(string storefrontLogFile)
        {
            ComponentInstallException cie = new ComponentInstallException();
            cie.ComponentLog = storefrontLogFile;
            cie.ComponentFailureArticleLink = DefaultTroubleshootingArticle;

            string componentFailureReason = Properties.Resources.StorefrontFailureDefaultMessage;
            cie.ComponentFailureReason = componentFailureReason;

            string errorJsonFilePath = Path.ChangeExtension(storefrontLogFile, "json");

            try
            {
                if (File.Exists(errorJsonFilePath))
                {
                    Log.TraceMsg("Processing SF error file : {0}", errorJsonFilePath);
                    ErrorSF sfError = JsonSerialiser.ObjectFromFile<ErrorSF>(errorJsonFilePath);
                    // The log is switched to the MSI log named in the JSON before its existence is
                    // checked; the check at the end restores the setup log if that file is absent.
                    cie.ComponentLog = sfError.MsiLogFile;

                    if (!string.IsNullOrEmpty(sfError.Message))
                    {
                        cie.ComponentFailureReason = sfError.Message;
                    }

                    string installMode = sfError.InstallMode;
                    // The mode comparison is case-sensitive, and a preinstall failure keeps the
                    // JSON message instead of analyzing the MSI log.
                    if (File.Exists(cie.ComponentLog) && !installMode.Equals("preinstall"))
                    {
                        try
                        {
                            Log.TraceMsg("Triggering MSI Log Analyzer on SF log file : {0}", cie.ComponentLog);
                            // cie is replaced by the analyzer's result, so the fields set above
                            // are not carried over.
                            cie = CoreUtilities.AnalyzeMsiLog(cie.ComponentLog);
                            return cie;
                        }
                        catch (Exception analyzerException)
                        {
                            // If analysis throws, the defaults are put back on cie and it is
                            // thrown; the outer catch below logs that, and the method then returns
                            // this cie.
                            Log.TraceMsg("Exception from MSI Log Analysis : {0} ", analyzerException.Message);
                            cie.ComponentFailureArticleLink = DefaultTroubleshootingArticle;
                            cie.ComponentFailureReason = componentFailureReason;
                            
                            throw cie;
                        }
                    }

                    // If MSI Log file doesn't exist set it as storefront original log file path
                    if (!File.Exists(cie.ComponentLog))
                    {
                        cie.ComponentLog = storefrontLogFile;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error in this block, including a missing or malformed JSON file or a null
                // mode, is only logged, and the caller still gets cie as built so far.
                Log.TraceMsg("Exception during SF error processing : {0} ", ex.Message);
            }

            return cie;
        }
        #endregion

		/// <summary>
		/// Paths of three DLLs under the management and main install folders read from the
		/// registry. A missing registry value leaves a bare file name or a path relative to Admin\.
		/// </summary>
		public override IList<string> GetModulesToVerifyComponentNotInUse()
        {
            return new List<string> { Path.Combine(StoreFrontManagementInstalledPath, "Obrotro.Console.CommonControls.dll"),
                                      Path.Combine(StoreFrontInstalledPath, @"Admin\Obrotro.DeliveryServices.Framework.Commands.dll"),
                                      Path.Combine(StoreFrontInstalledPath, @"Admin\Obrotro.DeliveryServices.ConfigurationProvider.dll") };
        }
	}
}
