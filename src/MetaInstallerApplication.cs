using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Obrotro.Console.CommonControls;
using Obrotro.Console.CommonControls.ErrorHandling;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.UI.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.Vda.ComponentGroups;
using Unity;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows.Threading;

namespace Obrotro.MetaInstaller
{

    public abstract class MetaInstallerApplication : IDisposable
    {
        #region constants

        /// <summary>
        /// Name of our single instance mutex object
        /// </summary>
        private const string SingleInstanceMutexName = "Obrotro.MetaInstaller";
        private static Mutex _singleInstanceMutex;

        /// <summary>
        /// Prefix of the temporary folder that is created
        /// </summary>
        private const string TempFolderPrefix = "rbt_";

        /// <summary>
        /// Name of the Product Type Reg Value for Branding under HKLM
        /// </summary>
        private const string BrandingRegistryKey = "ProductType";

        /// <summary>
        /// MetaInstaller registry key
        /// </summary>
        private const string _metaInstallerRegistryKey = @"Software\Obrotro\MetaInstall";

        private const string _metaInstallerExitCode = "ExitCode";
        private const string RunOnceRegKeyName = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";

        #endregion

        #region static variables

        /// <summary>
        /// Stores which MetaInstaller version is running
        /// </summary>
        private static MetainstallerApplicationType? _applicationType;

        /// <summary>
        /// Define the splashscreen
        /// </summary>
        private static SplashScreen splashScreen = null;

        #endregion

        #region Abstract properties and methods to be implemented by XenApp and XenDesktop-specific MetaInstaller

        /// <summary>
        /// Accesses the ProductName object for the current strategy.
        /// </summary>
        protected abstract ProductName RegKeyProductName { get; }

        /// <summary>
        /// Specific components to check.  Specifying this as non-null will suppress the GUI.
        /// </summary>
        protected abstract string CheckSpecifiedComponents { get; }

        /// <summary>
        /// Property which contains the default installation set
        /// </summary>
        protected abstract Collection<string> DefaultInstallationComponentGroups { get; }

        /// <summary>
        /// Sets the user interface language
        /// </summary>
        public abstract void SetLanguage();

        /// <summary>
        /// Creates a string collection of incompatible products
        /// </summary>
        protected abstract Collection<ProductMsiInfo> CreateIncompatibleProductsList();

        /// <summary>
        /// Creates the view model which drives the user interface.
        /// </summary>
        /// <returns>The view model</returns>
        public abstract MainWindowViewModel CreateWizardViewModel();

        /// <summary>
        /// Shows the ARP page if required and undertakes various actions depending on the mode chosen.
        /// </summary>
        /// <returns>
        /// Relevant installation mode or null if the installer should quit.
        /// </returns>
        public abstract InstallMode? ShowArpPage();


        /// <summary>
        /// Parses the application's command line.
        /// </summary>
        protected abstract void ParseArguments(string[] args);

        #endregion

        /// <summary>
        /// Always false here, so IsOnPrem is always true.
        /// </summary>
        public static bool IsCloud
        {
            get
            {
                return false;
            }
        }

        public static bool IsOnPrem
        {
            get
            {
                return !IsCloud;
            }
        }

        private bool _needsDisposing = true;

        #region constructor

        /// <summary>
        /// Constructor which takes the command line arguments from the executable
        /// </summary>
        /// <param name="args">Command Line args</param>
        protected MetaInstallerApplication(string[] args)
        {
            // Have to set this property early on since otherwise client code that
            // wants to access it will get an exception since it's null.
            MainApplication = this;

            // The Manager must exist before ApplicationType is assigned below, because the setter
            // calls CreateApplicationNames, which reads Manager.ProductName.
            InstallationEnvironment.Manager = new InstallationManager(RegKeyProductName, CreateIncompatibleProductsList());

            // Determine the MetaInstaller strategy and create title strings.
            if (ApplicationType == MetainstallerApplicationType.Unknown)
            {
                ArgumentParser parser = new ArgumentParser(args);
                parser.ParseApplicationType();

                // never set the app type to unk or autodetect because it's almost never
                // the right thing to do.
                if (ApplicationType == MetainstallerApplicationType.Unknown)
                {
                    // Falls back to XenDesktop when neither the registry nor the /applicationtype
                    // argument gave a type. This assignment also writes ProductType to the
                    // registry and builds the title strings.
                    ApplicationType = InstallationEnvironment.UserPrefs.ApplicationType =
                                      MetaInstallerApplication.MetainstallerApplicationType.XenDesktop;
                }
            }
            else
            {
                // Setup the appropriate strategy and title strings.
                SetupApplicationNames(MetainstallerApplicationType.Unknown);
            }

        }

        #endregion

        #region  properties

        /// <summary>
        /// Global reference to the application object.
        /// </summary>
        public static MetaInstallerApplication MainApplication { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether running from command line.
        /// </summary>
        protected static bool RunningFromCommandLine { get; set; }

        /// <summary>
        /// Gets the name of the application that runs in the command prompt (XenAppCommandPromptApp or XenDesktopCommandPromptApp).
        /// </summary>
        public static string ApplicationName { get; private set; }

        public static string AutoRunWindowTitle { get; private set; }

        /// <summary>
        /// Gets the name of the application with the appropriate strategy and version suffixes.
        /// </summary>
        public static string ApplicationNameWithVersion { get; private set; }

        /// <summary>
        /// Gets the short name of the application with the appropriate strategy and version suffixes.
        /// </summary>
        public static string ShortApplicationNameWithVersion { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether Restart after reboot.
        /// </summary>
        public static bool RestartAfterReboot { get; set; }

        // Read branding directly from the registry because in the delayed compile scenario
        // the component library doesn't get recompiled and we need to differentiate between
        // XenApp and XenDesktop.
        public static MetainstallerApplicationType ApplicationType
        {
            get
            {
                if (_applicationType != null)
                {
                    return _applicationType.Value;
                }

                // Set to Unknown before the registry read so that later calls return the cached
                // value even when the read fails. The registry is read at most once per process
                // unless the setter runs.
                _applicationType = MetainstallerApplicationType.Unknown;

                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\", false))
                    {
                        if (null != regKey)
                        {
                            // GetValue returns -1 when ProductType is absent, which lands in the
                            // default case. A value that is not a DWORD makes the cast throw, and
                            // the empty catch below leaves the type Unknown.
                            switch ((int)regKey.GetValue(BrandingRegistryKey, -1))
                            {
                                case 0: _applicationType = MetainstallerApplicationType.XenDesktop; break;
                                case 1: _applicationType = MetainstallerApplicationType.XenApp; break;
                                case 2: _applicationType = MetainstallerApplicationType.XenDesktopCloud; break;

                                // Unknown
                                default: _applicationType = MetainstallerApplicationType.Unknown; break;
                            }
                        }
                    }
                }
                catch (Exception) { }

                return _applicationType.Value;
            }
            set
            {
                // Don't allow the application type to be set back for Unknown if we're already installed 
                // since that means that we'll get the wrong branding.
                if (value == MetainstallerApplicationType.Unknown && MetaInstallerComponent.IsAnyVersionOfMetainstallerInstalled())
                    return;

                _applicationType = value;

                try
                {
                    using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\"))
                    {
                        if (null != regKey)
                        {
                            // Stays -1 for Unknown, which the getter maps back to Unknown on the
                            // next run.
                            int brandingValue = -1;
                            switch (_applicationType)
                            {
                                case MetainstallerApplicationType.XenDesktop: brandingValue = 0; break;
                                case MetainstallerApplicationType.XenApp: brandingValue = 1; break;
                                case MetainstallerApplicationType.XenDesktopCloud: brandingValue = 2; break;
                                default: break;
                            }

                            regKey.SetValue(BrandingRegistryKey, brandingValue, RegistryValueKind.DWord);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Unable to record application type in the registry, error {0}", e.Message);
                }

                // Names are rebuilt from the requested value even when the registry write failed,
                // so the in-process branding can differ from what is stored.
                CreateApplicationNames(value);
            }
        }

        #endregion
        #region virtual methods

        /// <summary>
        /// The base class returns null, which Run treats as no earlier install location.
        /// </summary>
        protected virtual string SearchOldInstallLocations()
        {
            return (null);
        }

        #endregion

        #region static methods

        /// <summary>
        /// Performs PrivateHideSplashScreen
        /// </summary>
        private static void PrivateHideSplashScreen()
        {
            try
            {
                splashScreen.Close(TimeSpan.Zero);
                splashScreen = null;
            }
            catch (Exception ex)
            {
                Log.TraceMsg("PrivateHideSplashScreen failed error: {0}", ex.Message);
            }
        }

        public static void SetupApplicationNames(MetaInstallerApplication.MetainstallerApplicationType defaultType)
        {
            // Determine the MetaInstaller strategy and create title strings.
            if (ApplicationType == MetainstallerApplicationType.Unknown)
            {
                // An explicit default wins. Only when the caller passes Unknown and a version is
                // already installed does this fall back to XenDesktop.
                if (defaultType == MetainstallerApplicationType.Unknown &&
                    MetaInstallerComponent.IsAnyVersionOfMetainstallerInstalled())
                {
                    defaultType = MetainstallerApplicationType.XenDesktop; // default to XD behavior if XD has already been installed
                }

                // never set the app type to unk or autodetect because it's almost never
                // the right thing to do.
                ApplicationType = InstallationEnvironment.UserPrefs.ApplicationType = defaultType;
            }
            else
            {
                CreateApplicationNames(ApplicationType);
            }

        }

        private static void CreateApplicationNames(MetainstallerApplicationType appType)
        {
            // Every type except XenApp, including Unknown and XenDesktopCloud, gets the combined
            // apps-and-desktops name.
            string name = (appType == MetainstallerApplicationType.XenApp
                               ? "Obrotro Virtual Apps 7"
                               : "Obrotro Virtual Apps and Desktops 7");

            ApplicationName = name + ProductName.MetaInstallerBrandingSuffix;

            ApplicationNameWithVersion = string.Format(CultureInfo.InvariantCulture,
                                                        "{0} {1}", name, ProductName.MetaInstallerVersionSuffix);

            AutoRunWindowTitle = InstallationEnvironment.Manager.ProductName.AutoRunWindowName;
            ShortApplicationNameWithVersion = InstallationEnvironment.Manager.ProductName.FormattedARPName(
                    InstallationEnvironment.Manager.ProductName.MetaInstallerArpName);
        }

        public static void HideSplashScreen()
        {
            if (InstallationEnvironment.UserPrefs.NoSplashScreen)
            {
                return;
            }

            bool createdNew;
            // Shared with ShowSplashScreen. Requesting initial ownership means createdNew is false
            // whenever the named mutex already exists, so a concurrent show or hide is skipped
            // instead of racing on splashScreen.
            Mutex m = new Mutex(true, "Obrotro.MetaInstaller.MetaInstallerApplication.SplashScreen", out createdNew);

            try
            {
                if (!createdNew)
                {
                    return;
                }

                // this function can be called from two differnet threads which is causing a race condition.
                if (splashScreen != null)
                {
                    // CurrentDispatcher belongs to the calling thread, so CheckAccess is true here
                    // and the close runs inline.
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    if (dispatcher.CheckAccess())
                    {
                        PrivateHideSplashScreen();
                    }
                    else
                    {
                        // The Delegate overload exists in every WindowsBase, Mono's too, so a quiet run
                        // that passes through here does not fail on a missing Invoke(Action).
                        dispatcher.Invoke((Delegate)new Action(PrivateHideSplashScreen));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("exception in MetainstallerApplication.cs HideSplashScreen() " + ex);
            }
            finally
            {
                if (m != null)
                {
                    // ReleaseMutex is only valid for the owner. The handle is closed on every
                    // path.
                    if (createdNew)
                    {
                        m.ReleaseMutex();
                    }
                    m.Close();
                    m = null;
                }
            }
        }

        public static void DeleteAutoRunLockFile()
        {
            // Lock is global
            var AWFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro AutoRun Waiting");
            try
            {
                File.Delete(AWFilePath);
            }
            catch (Exception)
            { }

        }
        #endregion

        #region private functions
        /// <summary>
        /// Performs PrivateShowSplashScreen
        /// </summary>
        private static void PrivateShowSplashScreen()
        {
            try
            {
                // In high contrast, the image is chosen by the window background colour: a white
                // background gets the black-on-white image and any other colour gets the inverse.
                if (SystemParameters.HighContrast)
                {
                    // High contrast detected
                    if (SystemColors.WindowBrush.Color == System.Windows.Media.Colors.White)
                    {
                        splashScreen = new SplashScreen(Assembly.GetExecutingAssembly(), "Resources/Loader_h32bit_520x300_blkOnwht_v75.png");
                    }
                    else
                    {
                        splashScreen = new SplashScreen(Assembly.GetExecutingAssembly(), "Resources/Loader_h32bit_520x300_whtOnblk_v75.png");
                    }
                }
                else
                {
                    // Display normal color splash screen
                    splashScreen = new SplashScreen(Assembly.GetExecutingAssembly(), "Resources/Loader_h32bit_520x300_v75_Modern.png");
                }
                // false leaves closing to HideSplashScreen instead of closing automatically when
                // the main window loads.
                splashScreen.Show(false);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("PrivateShowSplashScreen failed error: {0}", ex.Message);
            }
        }

        public static void ShowSplashScreen()
        {
            // Quiet and no-splash modes never create a splash screen, so HideSplashScreen finds
            // null and does nothing.
            if (InstallationEnvironment.UserPrefs.NoSplashScreen ||
                InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                splashScreen = null;
                return;
            }

            bool createdNew;
            Mutex m = new Mutex(true, "Obrotro.MetaInstaller.MetaInstallerApplication.SplashScreen", out createdNew);
            try
            {
                if (!createdNew)
                {
                    return;
                }

                if (splashScreen == null)
                {
                    Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                    if (dispatcher.CheckAccess())
                    {
                        PrivateShowSplashScreen();
                    }
                    else
                    {
                        dispatcher.Invoke(new Action(PrivateShowSplashScreen));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("exception in MetainstallerApplication.cs ShowSplashScreen() " + ex);
            }
            finally
            {
                if (m != null)
                {
                    if (createdNew)
                    {
                        m.ReleaseMutex();
                    }
                    m.Close();
                    m = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Main entry point for the MetaInstaller App - calls the methods to set language are run 
        /// install, also set the enviroment return code to be used.
        /// </summary>
        /// <param name="args">
        /// An array of command line arguments. This array contains the tokens that were
        /// specified at the command prompt when an application was started.
        /// </param>
        /// <returns>The installation result code.</returns>
        [STAThread]
        public int Main(string[] args)
        {

            // If a migration has flagged us via the RunOnce key, the data sent to us might not be instantaneous.
            // Wait a second for it to be ready.
            if (RegistryUtilities.CheckRegKeyRegValueExists(RunOnceRegKeyName, "!XenDesktopSetup"))
            {
                Thread.Sleep(1000);

                string proc = string.Empty;
                string arguments = string.Empty;
                try
                {
                    object runKeyValue = RegistryUtilities.GetRegValue(RunOnceRegKeyName, "!XenDesktopSetup");
                    string installer = runKeyValue != null ? (string)runKeyValue : string.Empty;
                    if (!string.IsNullOrEmpty(installer))
                    {
                        // Splits on ".exe " (with the trailing space). Element 0 is the text
                        // before the first occurrence, and the remaining pieces are rejoined with
                        // single spaces as the argument string. A value without ".exe " yields a
                        // single element and no arguments.
                        List<string> extractionDetails = installer.Split(new[] { ".exe " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        // Split never yields null elements, so this coalesce never changes the
                        // value. An empty list would make the index throw, which the catch below
                        // absorbs and which leaves proc empty.
                        proc = extractionDetails[0] ?? string.Empty;
                        extractionDetails.RemoveAt(0);

                        arguments = extractionDetails.Any() ? string.Join(" ", extractionDetails.ToArray()) : string.Empty;

                        // The program that Windows starts from this very value after the reboot
                        // still finds it (a "!" value is deleted only after its command ends):
                        // that run does not hand over to itself but goes on with the resume.
                        if (string.Equals(Path.GetFullPath(proc.Replace('\\', Path.DirectorySeparatorChar)),
                                          Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
                        {
                            proc = string.Empty;
                        }
                    }
                }
                catch (Exception)
                {
                }

                // When a queued command was found, it is started without waiting and this run ends
                // at once with PartialSuccessAndRebootNeeded. No analytics session is opened and
                // no cleanup is done on this path.
                if (!string.IsNullOrEmpty(proc))
                {
                    CoreUtilities.RunProcessAsync(proc, arguments, false);
                    return (int)InstallResult.PartialSuccessAndRebootNeeded;
                }
            }

            InstallResult ret = InstallResult.Failed;
            bool isFailureExitCode = false;
            // Any exception escaping InstallResultMain becomes Failed, so the session close, the
            // registry cleanup and the exit-code reporting below always run.
            try
            {
                Analytics.Session.Controller.StartSession();
                ret = InstallResultMain(args);
                Log.TraceMsg("Analytics << InstallResultMain=" + ret + ", " +
                         "InstallationResuming=" + InstallationEnvironment.UserPrefs.InstallationResuming + ", " +
                         "WillContinueAfterReboot=" + InstallationEnvironment.WillContinueAfterReboot + ", " +
                         "NoResume=" + InstallationEnvironment.UserPrefs.NoResume + " NoReboot=" + InstallationEnvironment.UserPrefs.NoReboot);
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                Log.TraceException(e);
                ret = InstallResult.Failed;
            }

            try
            {
                Analytics.Session.Controller.Close(ret);
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to close session controller before exiting");
                Log.TraceException(e);
            }

            try
            {
                MetaInstallerComponent.RemoveProductRegistryKeysOfUninstalledProducts();
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to remove registry keys of uninstalled products");
                Log.TraceException(e);
            }

            // Outcome messages go to the console only in quiet mode. Only Failed and unrecognised
            // results set isFailureExitCode, which controls whether the log path is recorded
            // below.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                switch (ret)
                {
                    case InstallResult.Success:
                        System.Console.WriteLine(Resources.Main_Return_Success); Log.TraceMsg(Resources.Main_Return_Success);
                        break;

                    case InstallResult.Failed:
                        System.Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);
                        Log.TraceErr(Resources.Main_Return_Failure, Log.DefaultLogPath);
                        isFailureExitCode = true;
                        break;

                    case InstallResult.PartialSuccess:
                        System.Console.WriteLine(Resources.Main_Return_PartiallyComplete, Log.DefaultLogPath);
                        Log.TraceMsg(Resources.Main_Return_PartiallyComplete, Log.DefaultLogPath);
                        break;

                    case InstallResult.PartialSuccessAndRebootNeeded:
                    case InstallResult.SuccessRebootNeeded:
                        System.Console.WriteLine(Resources.Main_Return_RebootRequired); Log.TraceMsg(Resources.Main_Return_RebootRequired);
                        break;


                    case InstallResult.FailureAndRebootNeeded:
                        System.Console.WriteLine(Resources.Main_Return_PartiallyCompleteRebootNeeded, Log.DefaultLogPath);
                        Log.TraceMsg(Resources.Main_Return_PartiallyCompleteRebootNeeded, Log.DefaultLogPath);
                        break;

                    case InstallResult.UserCanceled:
                    // Reboot() is not expected to return for this code, so it is grouped with the
                    // abort results only as a fallback.
                    case InstallResult.FileLockReboot:        // This code should not occur here - the Reboot() would not have returned
                    case InstallResult.Aborted:
                    case InstallResult.FailedPrecheck:
                    case InstallResult.AbortedPendingRebootCheck:
                        System.Console.WriteLine(Resources.Main_Return_Aborted, Log.EventReason, Log.DefaultLogPath);
                        Log.TraceMsg(Resources.Main_Return_Aborted, Log.EventReason, Log.DefaultLogPath);
                        break;

                    case InstallResult.BadCommandLineArgument:
                        System.Console.WriteLine(Resources.Main_Return_BadCommandLine); Log.TraceErr(Resources.Main_Return_BadCommandLine);
                        break;

                    case InstallResult.NewerVersionFound:
                        System.Console.WriteLine(Resources.Main_Return_NewerVersion); Log.TraceErr(Resources.Main_Return_NewerVersion);
                        break;

                    default:
                        System.Console.WriteLine(Resources.Main_Return_Unknown, ret); Log.TraceErr(Resources.Main_Return_Unknown, ret);
                        isFailureExitCode = true;
                        break;
                }
            }

            // Runs a second time here, after InstallResultMain's finally has already called it,
            // now with the final result.
            CoreUtilities.DoRestoreOrCleanup(ret);

            try
            {
                if (isFailureExitCode)
                {
                    // Append the final log name
                    var fileName = Path.Combine(Log.DefaultLogPath, "XenDesktop Installation.log");
                    string[] final = { fileName };

                    // The log path is appended to the FailedLogs multi-string, so earlier failures
                    // are kept.
                    RegistryUtilities.AppendToMultiString(_metaInstallerRegistryKey, "FailedLogs", final);
                }
            }
            catch(Exception ex)
            {
                // Only the inner exception is logged, which is null for exceptions that have none.
                Log.TraceMsg("Unable to append failure Logs. Ex: {0}", ex.InnerException);
            }
            // The process exit code is the numeric InstallResult, so the enum values are part of
            // the external contract.
            return (int)ret;
        }

        
        private InstallResult InstallResultMain(string[] args)
        {
            if (!CoreUtilities.IsAdministrator)
            {
                // Non-admins stop here, before the working directory, the argument parsing and the
                // mutexes. The AutoRun lock file is removed so that a waiting AutoRun instance is
                // not left blocked.
                CoreUtilities.ReportWarning(Resources.WarningNotLocalAdmin);
                System.Console.WriteLine(Resources.Main_Return_NotAnAdmin);

                // Lock is global, if its already acquired the one that has it must find the lock file.. If no lock file, it must have crashed..
                DeleteAutoRunLockFile();
                return (InstallResult.Aborted);
            }

            // Detect if the process is started from the command line.
            // 1. The number of console processes is 1 - The MetaInstaller is run from Windows Explorer, it will have its own console.
            // 2. The number of console processes is 0 - The MetaInstaller is run from Task Scheduler.
            // 3. The number of console processes is 2 or 3 - The MetaInstaller is run from Command Prompt.
            int NumberOfConsoles = NativeMethods.GetConsoleProcessList(new uint[1], 1);
            if (NumberOfConsoles == 1)
            {
                // In case MetaInstaller is running from Windows Explorer, console window need to be hidden.
                // After set the console title, we need to check the new console title until it is found.
                // After found it, we can hide the console window by using the console window ID.
                System.Console.Title = "*** Obrotro ***";
                Int32 checkCount = 0;
                IntPtr handle;
                do
                {
                    handle = NativeMethods.FindWindow(null, "*** Obrotro ***");
                    if (handle != IntPtr.Zero)
                    {
                        NativeMethods.ShowWindow(handle, 0);
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(10);
                        checkCount++;
                    }
                } while (checkCount < 5);
                RunningFromCommandLine = false;
            }
            else if (NumberOfConsoles == 0)
            {
                RunningFromCommandLine = false;
            }
            else
            {
                RunningFromCommandLine = true;
            }

            // One folder per analytics session, for example %TEMP%\rbt_ followed by the session
            // GUID in hyphenated "D" form. The session must already have been started by Main for
            // the GUID to be set.
            string workingDirectory = Path.Combine(Path.GetTempPath(), TempFolderPrefix + Analytics.Session.Controller.SessionGuid.ToString("D"));
            try
            {
                Directory.CreateDirectory(workingDirectory);
            }
            catch (UnauthorizedAccessException)
            {
                System.Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);
                return (InstallResult.Failed);
            }

            InstallationEnvironment.UserPrefs.WorkingDirectory = workingDirectory;
            // Relative paths from here on resolve into the per-session working folder. The resume
            // path later reads it back from Environment.CurrentDirectory.
            Environment.CurrentDirectory = workingDirectory;

            ArgumentParser parser;
            InstallResult ret;

            parser = new ArgumentParser(args);
            // PreParse runs before the type detection below, because the /applicationtype argument
            // it processes is what ParseApplicationType reads.
            parser.PreParse();

            if (ApplicationType == MetainstallerApplicationType.Unknown)
            {
                parser.ParseApplicationType();

                // never set the app type to unk or autodetect because it's almost never
                // the right thing to do.
                if (ApplicationType == MetainstallerApplicationType.Unknown)
                {
                    ApplicationType = InstallationEnvironment.UserPrefs.ApplicationType =
                                        MetainstallerApplicationType.XenDesktop;
                }
            }

            ret = InstallResult.Failed;
            try
            {
                // The culture must be set before SetLanguage and before any Resources string is
                // shown, so that messages appear in the selected language.
                Resources.Culture = CultureInfo.CreateSpecificCulture(LanguageSelector.GetName());
                SetLanguage();

                // Short-circuit order matters. The single-instance mutex is only requested when no
                // MSI global lock is held, so a locked MSI never leaves this process owning the
                // instance mutex.
                if (!Obrotro.CoreUtilities.MsiGlobalMutexHelper.IsLocked && GetSingleInstanceMutex())
                {
                    try
                    {
                        if (InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Quiet)
                        {
                            // Server Core and Nano Server have no GUI, so non-quiet runs abort
                            // there before anything is shown.
                            if (InstallationEnvironment.OSInstallationType == OSInstallation.ServerCore ||
                                InstallationEnvironment.OSInstallationType == OSInstallation.NanoServer)
                            {
                                System.Console.WriteLine(Resources.Main_Return_NoUIPlatform);
                                System.Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);

                                ret = InstallResult.Aborted;
                                return ret;
                            }
                        }

                        if (CoreUtilities.IsVdaMetaInstaller)
                        {
                            // The precheck details are loaded before the global MSI lock is taken.
                            // A missing resource is only logged.
                            GetVdaPrecheckDetails();
                            Obrotro.CoreUtilities.MsiGlobalMutexHelper.LockGlobalMutex();
                        }

                        ret = (InstallResult)Run(args);

                        if (CoreUtilities.IsVdaMetaInstaller)
                        {
                            // Skipped when Run throws, so the MSI lock is then held until the
                            // process ends.
                            Obrotro.CoreUtilities.MsiGlobalMutexHelper.ReleaseGlobalMutex();
                        }
                    }
                    catch (Exception e)
                    {
                        if (InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Quiet &&
                            InstallationEnvironment.OSInstallationType != OSInstallation.ServerCore &&
                            InstallationEnvironment.OSInstallationType != OSInstallation.NanoServer)
                        {
                            CoreUtilities.ReportError(e);
                        }
                        else
                        {
                            System.Console.WriteLine(Resources.Main_Return_NoUIPlatform);
                            System.Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);
                        }
                    }
                }
                else
                {
                    // The log is started here because Run, which normally starts it, never ran on
                    // this branch.
                    Log.Init("MetaInstallerStartError");
                    if (Obrotro.CoreUtilities.MsiGlobalMutexHelper.IsLocked && CoreUtilities.IsVdaMetaInstaller)
                    {
                        Log.TraceErr(Obrotro.CoreUtilities.MsiGlobalMutexHelper.GetCommandLineOfMsiExec());
                    }
                    System.Console.WriteLine(Resources.Main_Return_Failure, Log.DefaultLogPath);

                    if (InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Quiet)
                    {
                        CoreUtilities.ReportError(Resources.Main_Return_MutexAlreadyLocked);
                    }
                }
            }
            finally
            {
                // This finally also runs for the early return on Server Core, so the instance
                // mutex is released and cleanup happens on every path out of the try.
                ReleaseSingleInstanceMutex();

                Log.TraceMsg("MetaInstaller terminating");
                CoreUtilities.DoRestoreOrCleanup(ret);
                // The last three VDA errors are logged.
                CoreUtilities.LogVdaLastNErrors(3);
            }

            return ret;
        }

        /// <summary>
        /// Actually parse all the arguments.
        /// Virtual interface to override or extend in derived classes that should not change where PreParse gets called.
        /// </summary>
        /// <param name="args">Arguments to parse.</param>
        protected virtual void PreParseArguments(string[] args)
        {
            // A fresh parser is used, so overrides can extend parsing without changing where
            // PreParse is called in Run.
            ArgumentParser parser = new ArgumentParser(args);
            parser.PreParse();
        }

        public static void ReleaseSingleInstanceMutex()
        {
            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.Close();
                _singleInstanceMutex = null;
            }
        }

        public static bool GetSingleInstanceMutex()
        {
            bool createdNew;

            // Passing true requests initial ownership. createdNew is false when another setup
            // instance already created the mutex. The handle is kept in either case and freed by
            // ReleaseSingleInstanceMutex.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);

            if (!createdNew)
            {
                Log.TraceErr("Failed to get ownership of the MetaInstaller single instance Mutex.  So exiting.");
            }

            return createdNew;
        }

        /// <summary>
        /// Performs startup checks.  Note, this assumes that the UI in the case of non-remove operations will
        /// happen [or has happened].
        /// </summary>
        protected virtual InstallResult PerformStartupChecks()
        {
            return (InstallResult.Success);
        }

        /// <summary>
        /// Runs the application
        /// </summary>
        private void RunApplication()
        {
            // Register the error reporting helpers before the user interface is started.
            ErrorIdHelper.RegisterExceptionIdentityHelper(CoreUtilities.GenerateErrorIdFromException);

            ExceptionHelper.RegisterExceptionMessageGenerator(CoreUtilities.GenerateFriendlyErrorMessage);
            ErrorViewModel.RegisterErrorReportHelper(CoreUtilities.MetainstallerErrorReportHelper);

            ShowSplashScreen();
            MetaInstallerWpfApplication app = new MetaInstallerWpfApplication(this);

            // After a reboot the titles are rebuilt from the stored type before the wizard starts.
            if (RestartAfterReboot)
            {
                // This block should be called after a reboot when the application type is unknown
                // It is assumed the setup application for MetaInstaller has been determined before
                // coming to this point.
                SetupApplicationNames(MetaInstallerApplication.ApplicationType);
            }
            // Run the MetaInstaller Wizard here
            app.Run();
        }

        /// <summary>
        /// Runs the specified args.
        /// **** DO NOT CHANGE THE RETURN CODES FROM THIS METHOD SINCE THEY ARE USED FOR IPC ****
        /// </summary>
        /// <param name="args">The args.</param>
        /// <returns>
        /// An error result code.
        /// 0 - Success / Main window closed
        /// 1 - Internal / Unspecified Error
        /// 2 - Specified component(s) require(s) patching or upgrading
        /// 6 - Invalid command line or argument
        /// 7 - Files are missing to complete the installation
        /// 8 - Reboot required
        /// 10 - Not valid OS or user is not LocalAdmin
        /// 12 - License Server incompatible
        /// </returns>
        private int Run(String[] args)
        {
            int ret;
            var componentCollection = InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));
            MetaInstallerComponent metaComp = (MetaInstallerComponent)componentCollection;
            string path;

            // The install directory comes from the installed product if present, otherwise from
            // the older-location search, which returns null in this base class.
            if (metaComp.AVersionIsInstalled)
            {
                InstallationEnvironment.UserPrefs.InstallDirectory = metaComp.InstalledDirectory;
            }
            else
            {
                path = SearchOldInstallLocations();
                if (!string.IsNullOrEmpty(path))
                {
                    InstallationEnvironment.UserPrefs.InstallDirectory = path;
                }
            }

            // the /applicationtype arg may mean we couldn't detect the product
            // until preparse now, so do this over again even if we got it earlier.
            PreParseArguments(args);

            // Load the user configuration file, without checking for ARPAllowed, XenAppAllowed or XenDesktopAllowed
            // because those directives don't apply since we need to launch for restore/compatibility.
            InstallationEnvironment.Manager.ReadUserPreferencesAndInitLog("XenDesktopSetup");

            // Pending reboots stop the run before any component work. The flags tell the check
            // whether it may prompt (non-quiet) and whether it may reboot itself.
            if (CoreUtilities.RebootNeeded(InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet, !InstallationEnvironment.UserPrefs.NoReboot, "obrotro"))
            {
                Log.TraceMsg("Terminating early due to unprocessed reboot requests.");
                return ((int)InstallResult.Reboot);
            }

            // The OS is checked before the component groups are built. The later Verify block
            // checks it again for install paths.
            try
            {
                VerifyOSVersion();
            }
            catch (MetaInstallerException ex)
            {
                CoreUtilities.ReportError(ex.Message);
                return ((int)InstallResult.InvalidPlatform);
            }

            // Build the component groups so that they can determine their selected production status.
            ret = CreateComponentGroups(DefaultInstallationComponentGroups);
            // A non-zero result is returned unchanged as this method's exit code.
            if (ret != ((int)(InstallResult.Success)))
            {
                return ret;
            }

            // Parse command line arguments.
            if (!RestartAfterReboot)
            {
                try
                {
                    ParseArguments(args);
                }
                catch (Exception ex)
                {
                    // A help request surfaces as an exception flagged with ShowHelp in Data. It is
                    // reported as Success with mode Help instead of as a bad command line.
                    if (ex.Data.Contains("ShowHelp") && (bool)ex.Data["ShowHelp"])
                    {
                        InstallationEnvironment.InstallationMode = InstallMode.Help;
                        return ((int)InstallResult.Success);
                    }

                    Log.TraceErr("The following command line arguments were specified: '{0}'",
                                    JoinArgumentsForLog(args)
                                 );
                    Log.TraceErr("Error whilst parsing arguments: {0}", ex.ToString());
                    InstallationEnvironment.UserPrefs.LogAllUserPreferences("invalid-cmdline");
                    return ((int)InstallResult.BadCommandLineArgument);
                }
            }

            // Log only the actual arguments
            if (args.Length > 0)
            {
                if (CoreUtilities.IsVdaMetaInstaller)
                {
                    string argTemp = "Commandline arguments: ";
                    for (int i = 0; i < args.Length; i++)
                    {
                        argTemp += args[i] + ", ";
                        // The value following /WEBSOCKETTOKEN is skipped, so the token never
                        // reaches the log. If the flag is the last argument, i++ just ends the
                        // loop.
                        if (String.Compare(args[i], "/WEBSOCKETTOKEN", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // hide websocket token
                            i++;
                        }
                    }
                    Log.TraceMsg(argTemp);
                }
                else if (InstallationEnvironment.Manager.ProductName == ProductName.SR)
                {
                    string argTemp = "Commandline arguments: ";
                    for (int i = 0; i < args.Length; i++)
                    {
                        argTemp += args[i] + ", ";
                        // The value following /SQL_PASSWORD is skipped in the same way.
                        if (String.Compare(args[i], "/SQL_PASSWORD", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // hide password if any
                            i++;
                        }
                    }
                    Log.TraceMsg(argTemp);
                }
                else
                {
                    Log.TraceMsg("Commandline arguments: {0}", string.Join(", ", args));
                }
            }

            // MUST be called before anywhere in the app where the common initialization objects are used
            InstallationEnvironment.Container = new UnityContainer();
            ICommonLog logger = new NullLog();
            CommonInitialization.Initialize(InstallationEnvironment.Container, "XDMetaInstaller", GetType().Assembly.GetName().Version.ToString(), "XDMI", logger);

            // Pop up the UI.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Normal)
            {
                ShowSplashScreen();
                if (!RestartAfterReboot)
                {
                    // In UI mode the license result is ignored here. Incompatibilities are
                    // surfaced by the wizard instead of aborting.
                    InstallationEnvironment.LicenseServerData.CheckLicenseServerCompatibility();
                }
                CommonControlsInitialization.Initialize(InstallationEnvironment.Container, Dispatcher.CurrentDispatcher, ApplicationNameWithVersion);

                AutoDataTemplateResourceDictionary.LoadAutoDataTemplates(Assembly.GetAssembly(typeof(BaseViewModel)));
            }
            else
            {
                // Perform the license compatibility check if not restarting.
                if (!RestartAfterReboot &&
                    !InstallationEnvironment.LicenseServerData.CheckLicenseServerCompatibility())
                {
                    // Note: The main installer UI raises some nicely internationalized messages but
                    // as it's for quiet mode we just log it rather than forcing a UI element.
                    if (!InstallationEnvironment.LicenseServerData.LicensesCompatible)
                    {
                        Log.TraceErr(Resources.LicenseCompatibilityError_IncompatibleLicenses);
                        System.Console.WriteLine(Resources.LicenseCompatibilityError_IncompatibleLicenses);
                    }

                    if (InstallationEnvironment.LicenseServerData.SADateIncompatible)
                    {
                        Log.TraceErr(Resources.LicenseCompatibilityError_IncompatibleSADate);
                        System.Console.WriteLine(Resources.LicenseCompatibilityError_IncompatibleSADate);
                    }

                    if (!InstallationEnvironment.LicenseServerData.LicenseServerCompatible)
                    {
                        Log.TraceErr(Resources.LicenseCompatibilityError_IncompatibleLicenseServer);
                        System.Console.WriteLine(Resources.LicenseCompatibilityError_IncompatibleLicenseServer);
                    }

                    if (InstallationEnvironment.LicenseServerData.ExpressLicense)
                    {
                        Log.TraceErr(Resources.ExpressLicenseCausesAbort);
                        System.Console.WriteLine(Resources.ExpressLicenseCausesAbort);
                    }

                    return ((int)InstallResult.LicenseServerIncompatible);
                }

            }

            // Cache whether the new Director and the new Monitoring service are available.
            InstallationEnvironment.UserPrefs.IsNewDirectorAvailable = ServerHelper.IsNewDirectorAvailable;
            InstallationEnvironment.UserPrefs.IsNewMonitoringServiceAvailable = ServerHelper.IsNewMonitorAvailable;

            // Clear out the cmd line & preselected stuff to avoid propagation into next pass
            if (RestartAfterReboot)
            {
                // when we restore preferences, the working directory is wiped out, we
                // want to set it here.
                InstallationEnvironment.UserPrefs.WorkingDirectory = Environment.CurrentDirectory;

                // After restoring preferences, we need to check for components recognized from
                // command line
                InstallationEnvironment.UserPrefs.PreselectedComponents.Clear();

                foreach (var groupIter in InstallationEnvironment.AvailableInstallationGroups)
                {
                    string groupName = groupIter.GetType().AssemblyQualifiedName;
                    if (InstallationEnvironment.UserPrefs.ResumingGroups.Contains(groupName))
                    {
                        InstallationEnvironment.UserPrefs.PreselectedComponents.Add(groupIter);
                    }
                }

                InstallationEnvironment.UserPrefs.LogAllUserPreferences("after-install-resume");
            }
            else
            {
                Log.TraceMsg("Checking for Virtual Machine environment and caching the results...");
                InstallationEnvironment.UserPrefs.IsVirtualMachine = CoreUtilities.IsVirtualMachine(VMType.Any);
                InstallationEnvironment.UserPrefs.IsVMWareVirtualMachine = CoreUtilities.IsVirtualMachine(VMType.VMWare);

                Log.TraceMsg("Computer Name: {0}", CoreUtilities.GetFqdnForLocalhost());
                Log.TraceMsg("MetaInstaller Version: {0}", Assembly.GetExecutingAssembly().GetName().Version);

                // print product type at info level - helps narrow down diag issues
                Log.TraceMsg("Product Type: {0}", ApplicationType);

                // Useful to know what OS we've been reported as.
                Log.TraceMsg("Operating System: {0}", InstallationEnvironment.OSVersion.ToString());

                // Also useful to know what user we're running as.
                Log.TraceMsg("User: {0}", WindowsIdentity.GetCurrent().Name);

                // If we have specified components via the command line, do not load the UI - do it and exit.
                String CheckSpecifiedComponents = this.CheckSpecifiedComponents;

                // A non-null value means the specified components cannot be handled. It is shown
                // as an error and the run ends as Failed without loading the UI.
                if (CheckSpecifiedComponents != null)
                {
                    CoreUtilities.ReportError(CheckSpecifiedComponents);
                    return ((int)InstallResult.Failed);
                }

                InstallationEnvironment.UserPrefs.LogAllUserPreferences("after-process-cmdline");
            }

            Log.TraceMsg("ScreenReader enabled? {0}", ScreenReader.Enabled);

            // If we're upgrading [and not in command line mode], figure out which components need upgrading.
            if (InstallationEnvironment.Upgrading && !InstallationEnvironment.UserPrefs.InstallationResuming)
            {
                // Make sure no unsupported products are installed.
                if (InstallationEnvironment.Manager.SearchForIncompatibleProducts())
                {
                    // The analytics result is recorded before throwing. The exception escapes Run
                    // and is handled in InstallResultMain.
                    Analytics.Session.Controller.SetResult(InstallResult.FailedPrecheck, (int)InstallResult.UnsupportedComponent);
                    throw new MetaInstallerException(Resources.PvdUnsupportedComponent, "CmdLineUnsupportedComponent");
                }
                // DoNotForceUpgrade groups are skipped only when the user preselected components.
                // Without a preselection, they are still checked for upgrade.
                bool hasPreselectedComponents = InstallationEnvironment.UserPrefs.PreselectedComponents.Count > 0;
                // Try Windows Installer detection.
                foreach (var group in InstallationEnvironment.AvailableInstallationGroups)
                {
                    // Skip groups that are prohibitted from performing an upgrade
                    if (hasPreselectedComponents && group.DoNotForceUpgrade)
                        continue;
                    // InstallationStatus(false) tests presence. InstallationStatus(true)
                    // additionally detects an older version, which is what triggers preselection.
                    if (group.InstallationStatus(false) != InstallState.NotInstalled)
                    {
                        if (group.InstallationStatus(true) == InstallState.OldVersionInstalled)
                        {
                            // A group named on the command line is already preselected.
                            if (!InstallationEnvironment.UserPrefs.PreselectedComponents.Contains(group))
                                InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                            Log.TraceMsg("Component {0} needs upgrading", group.Name);
                        }
                    }
                    else
                    {
                        // A plugin group that is not installed is still preselected when the
                        // workspace app component is absent.
                        if ((group is PluginComponentGroup)
                              && !InstallationEnvironment.Manager.GetComponent<ObrotroWorkspaceAppComponent>().AlreadyInstalled)
                        {
                            InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
                            Log.TraceMsg("Component {0} needs upgrading or available for installation", group.Name);
                        }
                    }
                }

                // Nothing needs upgrading, so the run becomes a normal install. In UI mode the ARP
                // page chooses the mode, and a null answer ends with Success. In quiet mode the
                // current mode is kept.
                if (InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0)
                {
                    InstallationEnvironment.Upgrading = false;
                    Log.TraceMsg("No components need upgrading, reverting to standard installation");
                   
                    // Allow the user to decide if we're in the UI.
                    if (InstallationEnvironment.UserPrefs.UIMode != InstallUIMode.Quiet)
                    {
                        DeleteAutoRunLockFile();
                        // The lock file is removed before the ARP page blocks on user input.
                        InstallMode? mode = ShowArpPage();
                        if (mode == null)
                        {
                            return ((int)InstallResult.Success);
                        }

                        InstallationEnvironment.InstallationMode = mode.Value;
                    }
                }
                else
                {
                    // Upgrading by default, will by used by DoAction for rollback.
                    Log.TraceMsg("Upgrade check, {0} components need upgrading", InstallationEnvironment.UserPrefs.PreselectedComponents.Count);
                }
            }

            // Without a user interface to choose the mode, a run not told to remove installs.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet && InstallationEnvironment.InstallationMode == InstallMode.Normal)
            {
                InstallationEnvironment.InstallationMode = InstallMode.Install;
            }

            // Have to do this before fetching the file version later so that the names will be correctly set.
            foreach (IInstallableComponentGroup element in InstallationEnvironment.AvailableInstallationGroups)
            {
                element.PerformPreOperationInitialization();
            }

            if (InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                try
                {
                    // Any failure adjusting default paths aborts as Failed without reporting the
                    // exception.
                    InstallationEnvironment.Manager.ModifyComponentDefaultPath();
                }
                catch (Exception)
                {
                    return ((int)InstallResult.Failed);
                }
            }

            // Clean previous exit code value. This handles the case where installation is stuck at the middle.
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(_metaInstallerRegistryKey, true))
            {
                if (regKey != null)
                {
                    try
                    {
                        regKey.DeleteValue(_metaInstallerExitCode);
                    }
                    catch (Exception)
                    {
                    }
                    regKey.Close();
                }
            }

            // Remove mode is no longer the default - uninstall has to be explicitly requested since the UI was
            // defaulting to Remove before.
            if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
            {
                InstallResult res = InstallResult.Success;
                if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
                {
                    Log.TraceMsg("Starting quiet uninstallation");
                    res = DoInstallerAction();
                    // The raw result, including SuccessRebootNeeded, is stored before the exit
                    // code is remapped below.
                    RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)res, RegistryValueKind.DWord);

                    if (res == InstallResult.SuccessRebootNeeded)
                    {
                        // Quiet callers get 3 instead of 8, so a successful run that needs a
                        // reboot is reported as a partial success with reboot.
                        Log.TraceMsg("NOTE: Changing return code from SuccessRebootNeeded (8) to PartialSuccessAndRebootNeeded (3)");
                        res = InstallResult.PartialSuccessAndRebootNeeded;
                    }

                    return ((int)(res));
                }

                RunApplication();
                // With the UI, res is still Success here, so Success is recorded whatever the
                // wizard did.
                RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)res, RegistryValueKind.DWord);
                return ((int)res);
            }

            // NOTE difference between UserCanceled and Aborted - the user canceled assumes they want out.

            InstallResult lastInstallResult = InstallResult.Success; // set this here in case they don't install anything and just abort.

            // Verify installation environment
            try
            {
                // Admin rights, OS and version are verified only for non-remove modes. Equal
                // versions pass the downgrade check, only a newer installed version fails.
                VerifyIsLocalAdmin();
                VerifyOSVersion();
                VerifyNotDowngrade();
            }
            catch (MetaInstallerException ex)
            {
                CoreUtilities.ReportError(ex.Message);
                DeleteAutoRunLockFile();
                // Every failure here, including not-admin and downgrade, is recorded and returned
                // as InvalidPlatform.
                RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)InstallResult.InvalidPlatform, RegistryValueKind.DWord);
                return ((int)InstallResult.InvalidPlatform);
            }

            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                Log.TraceMsg("Starting silent installation");
                InstallResult ret_val = PerformStartupChecks();
                if (ret_val != InstallResult.Success)
                {
                    DeleteAutoRunLockFile();
                    RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)ret_val, RegistryValueKind.DWord);
                    return ((int)ret_val);
                }

                lastInstallResult = DoInstallerAction();
                RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)lastInstallResult, RegistryValueKind.DWord);

                // The post-install task runs only after full success, with or without a reboot
                // pending. It runs before the code is remapped.
                if (lastInstallResult == InstallResult.Success || lastInstallResult == InstallResult.SuccessRebootNeeded)
                {
                    LaunchPostInstallTask();
                }

                if (lastInstallResult == InstallResult.SuccessRebootNeeded)
                {
                    Log.TraceMsg("NOTE: Changing return code from SuccessRebootNeeded (8) to PartialSuccessAndRebootNeeded (3)");
                    lastInstallResult = InstallResult.PartialSuccessAndRebootNeeded;
                }
                return ((int)lastInstallResult);
            }
            else
            {
                if (InstallationEnvironment.UserPrefs.InstallationResuming == false && InstallationEnvironment.Upgrading == false)
                {
                    var eComponentCollection = InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));
                    // The ARP page is offered only for a fresh, non-resuming, non-upgrade run with
                    // nothing preselected on a machine where the product is installed, and not
                    // when Reconfigure was requested.
                    if (InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0 && eComponentCollection.AlreadyInstalled &&
                        InstallationEnvironment.InstallationMode != InstallMode.Reconfigure)
                    {
                        DeleteAutoRunLockFile();
                        InstallMode? mode = ShowArpPage();
                        if (mode == null) // This is the ARP page's way of saying we're ok to quit.
                        {
                            RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)InstallResult.Success, RegistryValueKind.DWord);
                            return ((int)InstallResult.Success);
                        }
                        else
                        {
                            InstallationEnvironment.InstallationMode = mode.Value;
                        }
                    }
                }

                // Short-circuit order matters: media is checked and prompted for only in Install
                // mode. If the user gives up on media, the wizard is skipped and Success is
                // recorded.
                if (InstallationEnvironment.InstallationMode != InstallMode.Install ||
                    CheckMedia.CheckAndPromptForMedia())
                {
                    InstallResult ret_val = PerformStartupChecks();
                    if (ret_val != InstallResult.Success)
                    {
                        DeleteAutoRunLockFile();
                        RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)ret_val, RegistryValueKind.DWord);
                        return ((int)ret_val);
                    }
                    RunApplication();
                }
            }
            RegistryUtilities.SetRegValue(_metaInstallerRegistryKey, _metaInstallerExitCode, (int)lastInstallResult, RegistryValueKind.DWord);
            return ((int)lastInstallResult);
        }

        /// <summary>
        /// Joins the command line arguments for logging, hiding the values of secret parameters.
        /// </summary>
        private static string JoinArgumentsForLog(string[] args)
        {
            List<string> shown = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                shown.Add(args[i]);
                // The mask is applied only when a value follows the flag, so a trailing flag is
                // logged as is.
                if ((String.Compare(args[i], "/WEBSOCKETTOKEN", StringComparison.OrdinalIgnoreCase) == 0 ||
                     String.Compare(args[i], "/SQL_PASSWORD", StringComparison.OrdinalIgnoreCase) == 0) &&
                    i + 1 < args.Length)
                {
                    shown.Add("********");
                    i++;
                }
            }
            return string.Join(", ", shown);
        }

        /// <summary>
        /// Launch a process informaed by the user via the PostInstallTask registry
        /// setting specified in the UserPreferences.
        /// </summary>
        private static void LaunchPostInstallTask()
        {
            try
            {
                if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.PostInstallTask))
                {
                    // The command is split at the first space: the text before it is the program
                    // and the rest is the arguments.
                    int spacePos = InstallationEnvironment.UserPrefs.PostInstallTask.IndexOf(' ');
                    string prog, args;
                    if (-1 != spacePos)
                    {
                        prog = InstallationEnvironment.UserPrefs.PostInstallTask.Substring(0, spacePos);
                        args = InstallationEnvironment.UserPrefs.PostInstallTask.Substring(spacePos + 1);
                    }
                    else
                    {
                        prog = InstallationEnvironment.UserPrefs.PostInstallTask;
                        args = string.Empty;
                    }

                    Log.TraceMsg("Launching post install task {0} with parameters {1}", prog, args);
                    // Started without waiting. Any failure is ignored so that the second task
                    // below still runs.
                    Process.Start(prog, args);
                }
            }
            catch (Exception) { }

            // Run the post install task registered under the Desktop Delivery Controller key, if any.
            try
            {
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\Obrotro Desktop Delivery Controller", false);

                if (null != regKey)
                {
                    const string keyName = "PostInstallTask";

                    object value = regKey.GetValue(keyName);
                    if (value != null)
                    {
                        // This task runs synchronously, so the return to the caller waits for it
                        // to finish.
                        CoreUtilities.RunProcessSync(value.ToString(), null);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error {0} while trying to run post-install task", ex.Message);
            }
        }

        private static int CreateComponentGroups(Collection<string> groups)
        {
            try
            {
                // Never throw an exception if it's remove because we don't need a group necessarily - we just need a
                // pile of components - and we might be here because of a crashed MI that didn't empty out the 'resume after
                // reboot' groups.
                if (groups.Count == 0 && InstallationEnvironment.InstallationMode != InstallMode.Uninstall &&
                     InstallationEnvironment.InstallationMode != InstallMode.Remove)
                {
                    return ((int)InstallResult.Failed);
                }

                object[] innerArgs = new object[] { InstallationEnvironment.Manager };

                foreach (string group in groups)
                {
                    // Type.GetType needs assembly-qualified names for types outside this assembly.
                    // An unresolvable name aborts the remaining groups.
                    Type t = Type.GetType(group);

                    if (t == null)
                    {
                        throw new InvalidOperationException(
                            string.Format(CultureInfo.CurrentCulture, "Group {0} has no Type.", group));
                    }

                    // Each group type needs a public constructor taking the installation manager.
                    // Groups created before a failure stay in the list.
                    InstallationEnvironment.AvailableInstallationGroups.Add
                        (
                            (IInstallableComponentGroup)Activator.CreateInstance(t, innerArgs)
                        );
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Cannot create component groups, exception is {0}", ex.Message);

                // Errors go to the console when running from a command prompt, otherwise to a
                // dialog.
                if (RunningFromCommandLine)
                {
                    System.Console.Write(Resources.ProblemStarting);
                }
                else
                {
                    CoreUtilities.ReportError(Resources.ProblemStarting);
                }

                return ((int)InstallResult.Failed);
            }

            return ((int)InstallResult.Success);
        }

        private static InstallResult DoInstallerAction()
        {
            // Media is checked again here because quiet paths call this directly without the
            // earlier prompt.
            if (InstallationEnvironment.InstallationMode == InstallMode.Install &&
             !CheckMedia.CheckAndPromptForMedia())
            {
                Log.TraceErr("Installation media cannot be found");
                return InstallResult.FailedMedia;
            }

            Log.TraceMsg("Installation manager is taking action " + InstallationEnvironment.InstallationMode);

            // An empty preselection means every available group is acted on.
            ICollection<IInstallableComponentGroup> installGroups = InstallationEnvironment.UserPrefs.PreselectedComponents.Count == 0 ?
                InstallationEnvironment.AvailableInstallationGroups :
                InstallationEnvironment.UserPrefs.PreselectedComponents;

            // Check for environment issues (warnings/errors) in each installable component group
            List<string> warnings = new List<string>();
            foreach (var group in installGroups)
            {
                // Environment issues are only logged. They never stop the action.
                warnings.AddRange(group.CheckForEnvironmentIssues());
            }

            if (warnings.Any())
            {
                Log.TraceErr("WARNING: Environment issues found. These may prevent the product for operating properly.");
                warnings.ForEach(x => Log.TraceErr(x));
            }

            InstallResult result = InstallationEnvironment.Manager.DoAction(installGroups);
            // Stored before any reboot, so the deployment code is set even if Reboot() does not
            // return.
            InstallationEnvironment.DeploymentCode = result;

            InstallResult lastInstallResult = result;
            Log.TraceMsg(string.Format("Installation Manager returned ~{0}", lastInstallResult));

            // A reboot is needed: suppress it if requested, otherwise reboot now.
            if ((lastInstallResult == InstallResult.PartialSuccessAndRebootNeeded) ||
                (lastInstallResult == InstallResult.FailureAndRebootNeeded) ||
                (lastInstallResult == InstallResult.SuccessRebootNeeded))
            {
                if (InstallationEnvironment.UserPrefs.NoReboot)
                {
                    // Remove any files we've put down in order to resume after reboot, since there isn't going to be one.
                    if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                    {
                        CoreUtilities.RemovedHadronFiles((int)lastInstallResult);
                    }
                }
                else
                {
                    Log.TraceMsg(string.Format("About to initiate auto-reboot @{0}", lastInstallResult));
                    // Reboot() may not return. The service restore below then does not run.
                    CoreUtilities.Reboot(lastInstallResult);
                }
            }
            else if (lastInstallResult == InstallResult.Success)
            {
                Log.TraceMsg("InstallationManager action was SUCCESSFUL");
            }
            else
            {
                Log.TraceMsg("InstallationManager action was " + lastInstallResult.ToString("G"));
            }

            // VDA services are restored and started unless the result is
            // PartialSuccessAndRebootNeeded, in which case they stay as saved until after the
            // reboot.
            if (CoreUtilities.IsVdaMetaInstaller && lastInstallResult != InstallResult.PartialSuccessAndRebootNeeded)
            {
                CoreUtilities.RestoreSavedServiceStartTypeAndStart(InstallationEnvironment.UserPrefs.WuauservServiceStartType);
                CoreUtilities.RestoreSavedServiceStartTypeAndStart(InstallationEnvironment.UserPrefs.VdaServiceStartType);
            }

            return lastInstallResult;
        }

        /// <summary>
        /// This function checks whether the current user has admin rights.
        /// </summary>
        private static void VerifyIsLocalAdmin()
        {
            // Checks membership of the built-in Administrators role for the current process token.
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(user);
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new MetaInstallerException(Resources.WarningNotLocalAdmin, "NotLocalAdmin");
            }
        }

        /// <summary>
        /// This function checks whether the OSVersion is correct.
        /// </summary>
        private static void VerifyOSVersion()
        {
            Log.TraceMsg("Is 64bit processor architecture: " + InstallationEnvironment.IsX64());
            if (!InstallationEnvironment.IsSupportedOS)
            {
                // IsServerVdi is cleared before the error is raised. Windows 10 or 11
                // multi-session then gets its own message, and other unsupported systems fall
                // through to the VDA or generic message.
                if (InstallationEnvironment.UserPrefs.IsServerVdi)
                {
                    InstallationEnvironment.UserPrefs.IsServerVdi = false;
                    if (InstallationEnvironment.OSVersion == OS.Windows10MS || InstallationEnvironment.OSVersion == OS.Windows11MS)
                    {
                        Log.TraceErr(Resources.WarningBadServerVdiOSVersion);
                        throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.WarningBadServerVdiOSVersion), "InvalidPlatform");
                    }
                }
                if (CoreUtilities.IsVdaMetaInstaller)

                {
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.WarningBadVdaOSVersion), "InvalidPlatform");
                }
                throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.WarningBadOSVersion), "InvalidPlatform");
            }
        }

        /// <summary>
        /// This function checks the installed MetaInstaller version in order to prevent a downgrade
        /// </summary>
        private static void VerifyNotDowngrade()
        {
            MetaInstallerComponent metaComp = (MetaInstallerComponent)InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));

            if (metaComp.AVersionIsInstalled && metaComp.InstalledProductVersion > metaComp.ThisProductVersion)
            {
                throw new MetaInstallerException(Resources.FailureUpgrade, "CannotDowngrade");
            }
        }

        /// <summary>
        /// Get the content of VdaPrecheckDetails.json, which is for VdaPrecheck utility
        /// </summary>
        private static void GetVdaPrecheckDetails()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Obrotro.MetaInstaller.VdaPrecheckDetails.json"))
                {
                    // GetManifestResourceStream returns null for a missing resource. This is
                    // turned into an exception so that it is logged like a parse failure, and
                    // PrecheckDetails is left unset.
                    if (stream == null)
                    {
                        throw new FileNotFoundException("VdaPrecheckDetails.json is not found.");
                    }
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        InstallationEnvironment.PrecheckDetails = JObject.Parse(streamReader.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error while reading VdaPrecheckDetails.json: {0}", ex.Message);
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Hides the splash screen and releases the single instance mutex.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c>, called from Dispose.</param>
        protected virtual void Dispose(bool disposing)
        {
            // This flag makes repeated Dispose calls harmless: the splash screen and the mutex are
            // released only once.
            if (_needsDisposing)
            {
                HideSplashScreen();
                ReleaseSingleInstanceMutex();
                _needsDisposing = false;
            }
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// These numbers are not the ProductType registry codes. The ApplicationType property
        /// translates between them.
        /// </summary>
        public enum MetainstallerApplicationType : int
        {
            Unknown = 0,
            XenApp = 1,
            XenDesktop = 2,
            XenDesktopCloud = 3,
        }
    }
}
