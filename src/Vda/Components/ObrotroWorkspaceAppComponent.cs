/*
 * Installs, upgrades and removes the workspace app by running its setup executable directly,
 * reading installed state from an uninstall registry entry whose path is fixed in the constructor.
 * AlreadyInstalled compares that entry's DisplayVersion with the layout executable's file version,
 * so an older install counts as not installed while AVersionIsInstalled still reports it. Install
 * and Remove block on the setup process and turn unsuccessful exit codes into
 * MetaInstallerException. DisableCwaAutoUpdater and Configure share UserPrefs.CwaAutoUpdaterValue:
 * the first waits for the updater to exit, saves the existing Banned value and writes True;
 * Configure later restores or deletes it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class ObrotroWorkspaceAppComponent : InstallableComponent
    {
        #region Constants and Variables

        /// <summary>
        /// Set once in the constructor and then read by AVersionIsInstalled, AlreadyInstalled and
        /// Remove, so every registry lookup about the installed app goes to the same uninstall
        /// entry.
        /// </summary>
        private readonly string _uninstallRegKey;
        /// <summary>
        /// Folder name appended to the user's install directory to build the INSTALLDIR value
        /// passed in Install.
        /// </summary>
        private const string DestinationPath = @"Online Plugin";
        /// <summary>
        /// Relative to the layout root; Install runs this executable and GetCwaMediaVersion reads
        /// its file version, so both refer to the same media file.
        /// </summary>
        private const string CwaPath = @"Obrotro Receiver and Plug-ins\Windows\Receiver\ObrotroWorkspaceApp.exe";
        /// <summary>
        /// Native uninstall key path, picked on machines the environment does not report as x64.
        /// </summary>
        private const string UninstallRegKey32 = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb";
        /// <summary>
        /// Same entry under WoW6432Node, where the 32-bit registry view is stored on 64-bit
        /// Windows; picked on x64 machines.
        /// </summary>
        private const string UninstallRegKey64 = @"Software\WoW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb";
        /// <summary>
        /// Key holding the Banned value that DisableCwaAutoUpdater overwrites and Configure
        /// restores or deletes.
        /// </summary>
        private const string CwaAutoUpdateRegKey = @"SOFTWARE\WOW6432Node\Obrotro\ICA Client\AutoUpdate\Commandline Policy";
        /// <summary>
        /// Value name under CwaAutoUpdateRegKey; it is always read and written as a string.
        /// </summary>
        private const string CwaAutoUpdateName = "Banned";

        #endregion Constants and Variables

        public override string Name => NonLocalizedResources.ComponentOnlinePlugin;

        public override double InstallCost => 84.59173;

        public override double ConfigureCost => 1.1;

        public override double UninstallCost => 0.0;

        public ObrotroWorkspaceAppComponent(InstallationManager manager) : base(manager)
        {
            // The architecture test runs only here, so the chosen key does not change for the life
            // of the object.
            _uninstallRegKey = InstallationEnvironment.IsX64() ? UninstallRegKey64 : UninstallRegKey32;
        }

        /// <summary>
        /// Returns true if the current version of Receiver is installed.
        /// Because Receiver can be upgraded but not repaired, AVersionIsInstalled
        /// and AlreadyInstalled can be different
        /// </summary>
        public override bool AlreadyInstalled
        {
            get
            {
                bool upgradePossible = false;
                // Starts false, so with no uninstall key at all the property returns false and the
                // component is treated as not installed.
                bool installed = false;
                // Versions are compared only when the uninstall key exists, the same test
                // AVersionIsInstalled makes.
                if (AVersionIsInstalled)
                {
                    // DisplayVersion is cast to string and parsed by Version, which expects two to
                    // four dot-separated numeric parts.
                    var installedVersion = new Version((string)RegistryUtilities.GetRegValue(_uninstallRegKey, "DisplayVersion"));
                    var mediaVersion = new Version(GetCwaMediaVersion());
                    upgradePossible = installedVersion < mediaVersion;

                    // Installed means present and not older than the media, so only an older
                    // version leads to a false result here.
                    installed = !upgradePossible;
                }
                return installed;
            }
        }

        /// <summary>
        /// Returns true if any version of Receiver is installed
        /// </summary>
        public override bool AVersionIsInstalled => RegistryUtilities.CheckRegKeyExists(_uninstallRegKey);

        /// <summary>
        /// Adds no check of its own and returns the base answer unchanged.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine();
        }

        /// <summary>
        /// Exit codes of the workspace app setup; Install feeds a failing exit code through
        /// GetDescriptionofCWAErrorCode to add a resource message to its exception text.
        /// </summary>
        public enum CWACustomErrorCodes
        {
            /// <summary>
            /// Codes 1 and 2 sit apart from the 20000 and 40000 ranges; every member except
            /// CUSTOM_ERROR_CODE has a matching case in GetDescriptionofCWAErrorCode.
            /// </summary>
            CTX_ERROR_FAILED_MUST_BE_ADMINISTRATOR = 1,
            CTX_ERROR_FAILED_UNSUPPORTED_UPGRADE_PATH = 2,
            //Return codes from other components
            PREREQUISITES_ERROR = 20000,
            //Receiver Custom error codes
            CUSTOM_ERROR_CODE = 40000,
            /// <summary>
            /// Attempting to upgrade per-user over admin install
            /// </summary>
            CTX_ERROR_USER_UPGRADE_OVER_ADMIN = 40001,
            /// <summary>
            /// Attempting to upgrade admin over per-user install
            /// </summary>
            CTX_ERROR_ADMIN_UPGRADE_OVER_USER = 40002,
            /// <summary>
            /// RCU not found
            /// </summary>
            CTX_ERROR_RCU_NOT_FOUND = 40003,
            /// <summary>
            /// Receiver cleanup failed
            /// </summary>
            CTX_ERROR_RECEIVER_CLEANUP_FOR_DAZZLE_INSTALL_FAIL = 40004,
            /// <summary>
            /// Cannot create command line
            /// </summary>
            CTX_ERROR_CANNOT_CREATE_COMMAND_LINE = 40005,
            /// <summary>
            /// Cannot createapp mutex
            /// </summary>
            CTX_ERROR_CANNOT_CREATE_APP_MUTEX = 40006,
            /// <summary>
            /// OS version unsupported
            /// </summary>
            CTX_ERROR_OSVERSION_UNSUPPORTED = 40007,
            /// <summary>
            /// Higher version installed
            /// </summary>
            CTX_ERROR_HIGHER_VERSION_INSTALLED = 40008,
            /// <summary>
            /// Unable to initilaize application
            /// </summary>
            CTX_ERROR_CANNOT_INITIALIZE_APPLICATION = 40009,
            /// <summary>
            /// Unable to access resource base path
            /// </summary>
            CTX_ERROR_CANNOT_ACCESS_RESOURCE_BASE_PATH = 40010,
            /// <summary>
            /// Unable to get resource manager
            /// </summary>
            CTX_ERROR_CANNOT_GET_RESOURCE_MANAGER = 40011,
            /// <summary>
            /// Unable to get global doc
            /// </summary>
            CTX_ERROR_CANNOT_GET_GLOBAL_DOC = 40012,
            /// <summary>
            /// Unable to get localized doc
            /// </summary>
            CTX_ERROR_CANNOT_GET_LOCALIZED_DOC = 40013,
            /// <summary>
            /// Unable to create config manager
            /// </summary>
            CTX_ERROR_CANNOT_CREATE_CONFIG_MANAGER = 40014,
            /// <summary>
            /// Unable to create component manager
            /// </summary>
            CTX_ERROR_CANNOT_CREATE_COMPONENT_MANAGER = 40015,
            /// <summary>
            /// User cancelled
            /// </summary>
            CTX_ERROR_USER_CANCELLED_INSTALLATION = 40016,
            /// <summary>
            /// User cancelled and install failed
            /// </summary>
            CTX_ERROR_INSTALL_UNSUCCESSFULL_CANCEL = 40017,
            /// <summary>
            /// DNG/Edge WV2 installation failed due to Windows Installer version unsupoorted
            /// </summary>
            CTX_ERROR_WINDOWS_INSTALLER_VERSION_UNSUPPORTED = 40018,
            /// <summary>
            /// Unable to get OS version
            /// </summary>
            CTX_ERROR_CANNOT_GET_OSVERSION = 40019,
            /// <summary>
            /// .NET installer not run as administrator
            /// </summary>
            CTX_ERROR_DOTNET_INSTALLER_NOT_ADMIN = 40020,
            /// <summary>
            /// DNG/EWV2 Network installer not found
            /// </summary>
            CTX_ERROR_DOTNET_INSTALLER__EDGE_RUNTIME_INSTALLER_NETWORK_NOT_PRESENT = 40021,
            /// <summary>
            /// Store installation found, cant upgrade
            /// </summary>
            CTX_ERROR_WIN32_RECEIVER_OVER_STORE = 40022,
            /// <summary>
            /// shown desktop lock message and exiting
            /// </summary>
            CTX_ERROR_DESKTOP_LOCK_MESSAGE_SHOWN = 40023,
            /// <summary>
            /// user chose not to see desktop lock message again and exiting
            /// </summary>
            CTX_ERROR_DESKTOP_LOCK_MESSAGE__NOT_SHOWN = 40024,
            /// <summary>
            /// Failed to determine the OS version 
            /// </summary>
            CTX_ERROR_OS_NOT_SUPPORTED = 40025,
            /// <summary>
            /// CWA Atunc failed to close process
            /// </summary>
            CTX_ERROR_PROCESS_NOT_CLOSED = 40026,
            /// <summary>
            /// When CWA tries to kill CRU, it fails since RU is still running
            /// </summary>
            CTX_ERROR_RECIEVER_UPDATER_RUNNING = 40027,
            /// <summary>
            /// Could not delete resource because of permissions
            /// </summary>
            CTX_ERROR_INSTALLER_INSUFFICIENT_PRIVILEDGES = 40028,
            /// <summary>
            /// Failed to setup downloads folder with CWA - Insufficient free disk space
            /// </summary>
            CTX_ERROR_INSUFFICIENT_DISK_SPACE = 40029,
            /// <summary>
            /// Crash because user pressed exit in our install
            /// </summary>
            CTX_ERROR_USER_EXIT = 40030,
            /// <summary>
            /// RCU failed
            /// </summary>
            CTX_ERROR_FAILED_RCU = 40031,
            /// <summary>
            /// Same version installed
            /// </summary>
            CTX_ERROR_SAME_VERSION_INSTALLED = 40032,
            /// <summary>
            /// One or more msi install failed
            /// </summary>
            CTX_ERROR_ONE_OR_MORE_MSI_INSTALL_FAILED = 40034,
            /// <summary>
            /// One or more msi uninstall failed
            /// </summary>
            CTX_ERROR_ONE_OR_MORE_MSI_UNINSTALL_FAILED = 40035
        }

        /// <summary>
        /// Initializes list of dependencies for this component.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // CWA
            Dependencies.Add(Manager.GetComponent(typeof(EdgeWebView2Component)));
            // Both prerequisites are listed on every architecture, so the x86 .NET 8 desktop
            // runtime is added on x64 machines as well.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet8DesktopRuntimeX86Component)));
        }
        /// <summary>
        /// Maps a raw exit code to a localized message by formatting the resource string of the
        /// same name with the code as its only argument, using the current culture; a code with no
        /// case gives an empty string.
        /// </summary>
        public static string GetDescriptionofCWAErrorCode(int cWACustomErrorCode)
        {
            // The switch takes an int, so each enum member is cast for its case label; a value
            // that is no member, such as 5, falls to default.
            switch (cWACustomErrorCode)
            {
                case (int)CWACustomErrorCodes.CTX_ERROR_FAILED_MUST_BE_ADMINISTRATOR:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_FAILED_MUST_BE_ADMINISTRATOR, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_FAILED_UNSUPPORTED_UPGRADE_PATH:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_FAILED_UNSUPPORTED_UPGRADE_PATH, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.PREREQUISITES_ERROR:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.PREREQUISITES_ERROR, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_USER_UPGRADE_OVER_ADMIN:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_USER_UPGRADE_OVER_ADMIN, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_ADMIN_UPGRADE_OVER_USER:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_ADMIN_UPGRADE_OVER_USER, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_RCU_NOT_FOUND:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_RCU_NOT_FOUND, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_RECEIVER_CLEANUP_FOR_DAZZLE_INSTALL_FAIL:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_RECEIVER_CLEANUP_FOR_DAZZLE_INSTALL_FAIL, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_CREATE_COMMAND_LINE:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_CREATE_COMMAND_LINE, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_CREATE_APP_MUTEX:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_CREATE_APP_MUTEX, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_OSVERSION_UNSUPPORTED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_OSVERSION_UNSUPPORTED, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_HIGHER_VERSION_INSTALLED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_HIGHER_VERSION_INSTALLED, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_INITIALIZE_APPLICATION:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_INITIALIZE_APPLICATION, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_ACCESS_RESOURCE_BASE_PATH:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_ACCESS_RESOURCE_BASE_PATH, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_GET_RESOURCE_MANAGER:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_GET_RESOURCE_MANAGER, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_GET_GLOBAL_DOC:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_GET_GLOBAL_DOC, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_GET_LOCALIZED_DOC:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_GET_LOCALIZED_DOC, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_CREATE_CONFIG_MANAGER:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_CREATE_CONFIG_MANAGER, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_CREATE_COMPONENT_MANAGER:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_CREATE_COMPONENT_MANAGER, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_USER_CANCELLED_INSTALLATION:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_USER_CANCELLED_INSTALLATION, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_INSTALL_UNSUCCESSFULL_CANCEL:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_INSTALL_UNSUCCESSFULL_CANCEL, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_WINDOWS_INSTALLER_VERSION_UNSUPPORTED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_WINDOWS_INSTALLER_VERSION_UNSUPPORTED, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_CANNOT_GET_OSVERSION:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_CANNOT_GET_OSVERSION, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_DOTNET_INSTALLER_NOT_ADMIN:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_DOTNET_INSTALLER_NOT_ADMIN, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_DOTNET_INSTALLER__EDGE_RUNTIME_INSTALLER_NETWORK_NOT_PRESENT:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_DOTNET_INSTALLER__EDGE_RUNTIME_INSTALLER_NETWORK_NOT_PRESENT, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_WIN32_RECEIVER_OVER_STORE:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_WIN32_RECEIVER_OVER_STORE, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_DESKTOP_LOCK_MESSAGE_SHOWN:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_DESKTOP_LOCK_MESSAGE_SHOWN, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_DESKTOP_LOCK_MESSAGE__NOT_SHOWN:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_DESKTOP_LOCK_MESSAGE__NOT_SHOWN, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_OS_NOT_SUPPORTED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_OS_NOT_SUPPORTED, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_PROCESS_NOT_CLOSED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_PROCESS_NOT_CLOSED, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_RECIEVER_UPDATER_RUNNING:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_RECIEVER_UPDATER_RUNNING, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_INSTALLER_INSUFFICIENT_PRIVILEDGES:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_INSTALLER_INSUFFICIENT_PRIVILEDGES, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_INSUFFICIENT_DISK_SPACE:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_INSUFFICIENT_DISK_SPACE, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_USER_EXIT:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_USER_EXIT, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_FAILED_RCU:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_FAILED_RCU, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_SAME_VERSION_INSTALLED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_SAME_VERSION_INSTALLED, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_ONE_OR_MORE_MSI_INSTALL_FAILED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_ONE_OR_MORE_MSI_INSTALL_FAILED, cWACustomErrorCode);
                case (int)CWACustomErrorCodes.CTX_ERROR_ONE_OR_MORE_MSI_UNINSTALL_FAILED:
                    return String.Format(CultureInfo.CurrentCulture, Properties.Resources.CTX_ERROR_ONE_OR_MORE_MSI_UNINSTALL_FAILED, cWACustomErrorCode);
                // Reached for CUSTOM_ERROR_CODE (40000) and any unknown code; Install appends this
                // result to its message, so an empty string leaves the message as it was.
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Runs the layout's setup executable synchronously and classifies its exit code: 0
        /// returns, 3010 records a reboot and returns, and anything else throws
        /// MetaInstallerException.
        /// </summary>
        public override void Install(InstallationContext context)
        {
            // LayoutRoot plus CwaPath is the same path GetCwaMediaVersion reads, so the version
            // compared in AlreadyInstalled belongs to the executable launched here.
            string exe = Path.Combine(InstallationEnvironment.LayoutRoot, CwaPath);
            // Example: with InstallDirectory C:\Program Files\Obrotro the destination becomes
            // C:\Program Files\Obrotro\Online Plugin.
            string destination = Path.Combine(InstallationEnvironment.UserPrefs.InstallDirectory, DestinationPath);

            StringBuilder args = new StringBuilder();
            args.Append("/noreboot");
            args.Append(" " + "/silent");
            args.Append(" " + "/includeSSON");
            // The path is wrapped in quotes so spaces stay inside one INSTALLDIR value; the full
            // string reads /noreboot /silent /includeSSON INSTALLDIR="..." followed by a trailing
            // space.
            args.Append(" " + "INSTALLDIR=\"" + destination + "\"");
            args.Append(" ");
            // The same string is logged, passed to the process and stored in any
            // MetaInstallerException thrown below.
            string argsString = args.ToString();

            Log.TraceMsg("About to install Obrotro Workspace App with parameters: {0}", argsString);
            int exitCode;
            try
            {
                // The returned value is the setup's exit code, which the checks below classify.
                exitCode = CoreUtilities.RunProcessSync(exe, argsString, true, null, ProcessWindowStyle.Normal, true);
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to start process, Obrotro Workspace App installation failed. {0}", e.Message);
                // The bare throw keeps the original exception and stack trace after logging; no
                // MetaInstallerException is built on this path.
                throw;
            }

            if (exitCode == 0)
            {
                Log.TraceMsg("Obrotro Workspace App installed successfully");
                return;
            }

            // 3010 is the standard Windows code for success with a reboot required; it is recorded
            // as an immediate reboot under this component's name instead of being treated as a
            // failure.
            if (exitCode == 3010)
            {
                context.RecordRebootEvent(RebootLevel.ImmediateReboot, Name);
                Log.TraceMsg("Obrotro Workspace App has installed and requested reboot to complete installation.");                
                return;
            }

                // The file name, ObrotroWorkspaceApp.exe for CwaPath, identifies the component in
                // both the message and the exception.
                var componentName = Path.GetFileName(exe);
            // The message is the ComponentInstallFailed text followed directly by the code's
            // description; exit code 40008 appends the CTX_ERROR_HIGHER_VERSION_INSTALLED text,
            // while an unknown code appends nothing.
            throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, Resources.ComponentInstallFailed, componentName, exitCode) + GetDescriptionofCWAErrorCode(exitCode), componentName, argsString, exitCode, "Install");
        }

        /// <summary>
        /// Uninstalls by running the command stored in the uninstall key's UninstallString with
        /// /silent added, then waits for msiexec processes before judging the exit code.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            Log.TraceMsg("Querying Uninstall Registry Key to get commandline for uninstalling Obrotro Workspace App...");
            // Reads from the same key that AVersionIsInstalled checks, so removal relies on that
            // entry holding an UninstallString.
            string uninstallString = (string)RegistryUtilities.GetRegValue(_uninstallRegKey, "UninstallString");
            // Every double quote is removed so a quoted executable path can be split on .exe
            // below.
            uninstallString= uninstallString.Replace("\"", string.Empty);
            Log.TraceMsg("Uninstall Registry string queried successfully: {0}", uninstallString);
            int exitCode;
            string exe = null;
            string args = null;
            try
            {
                var delimiter = new[] { ".exe" };
                // The match is ordinal, so only the lower-case .exe splits; example:
                // "C:\Setup\setup.exe" /uninstall becomes C:\Setup\setup.exe /uninstall, which
                // splits into C:\Setup\setup and " /uninstall".
                var uninstallArrayString = uninstallString.Split(delimiter, StringSplitOptions.None);
                // Split drops the delimiter, so it is appended back; only the first two pieces are
                // used, giving C:\Setup\setup.exe in the example.
                exe = uninstallArrayString[0]+ ".exe";
                Log.TraceMsg("Exe to launch: {0}", exe);
                // In the example this gives /uninstall /silent; with no .exe in the string there
                // is no second piece, indexing throws, and the catch below logs and rethrows.
                args = uninstallArrayString[1].Trim() + " /silent";
                Log.TraceMsg("Args: {0}", args);
                Log.TraceMsg("About to uninstall Obrotro Workspace App with parameters: {0}", args);
                // The exit code is captured before the wait, so the loop below does not affect the
                // result.
                exitCode = CoreUtilities.RunProcessSync(exe, args, true, null, ProcessWindowStyle.Normal, true);

                // The setup may return while MSI work it started is still running; this waits, in
                // 3-second steps for at most a minute (an msiexec of another installation, or the
                // installer service, may go on running), until no process named like msiexec remains.
                int msiexecChecks = 0;
                // The sleep comes before each check, so at least 3 seconds pass even when no
                // msiexec is running.
                do
                {
                    Thread.Sleep(3000);
                }
                while (++msiexecChecks < 20 && Process.GetProcesses().Any(proc => proc.ProcessName.ToUpper(CultureInfo.InvariantCulture).Contains("MSIEXEC")));
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to start process, uninstallation of Obrotro Workspace App failed. {0}", e.Message);
                // Any failure in parsing, launching or waiting is logged and rethrown unchanged.
                throw;
            }

            // Only 0 counts as success here; every other exit code throws.
            if (exitCode == 0)
            {
                Log.TraceMsg("Obrotro Workspace App uninstalled successfully");
                return;
            }

                var componentName = Path.GetFileName(exe);
            // Unlike Install, no code description is appended; the message carries only the file
            // name and exit code.
            throw new MetaInstallerException(String.Format(CultureInfo.CurrentCulture, Resources.ComponentRemoveFailed, componentName, exitCode), componentName, args, exitCode, "Remove");

        }

        /// <summary>
        /// This method sets Obrotro Receiver Updater to banned in the registry.
        /// </summary>
        public bool DisableCwaAutoUpdater()
        {
            // Check if CRU is Still running, if CRU is still found, wait for 60 secs to close or until we try this 6 times (i.e 60 seconds)
            int iRetryCountCWA = 1;
            // The counter starts at 1 and the loop continues while it is at most 6, giving six
            // checks; a sleep follows only a check that still found the updater, and no check
            // follows the sixth sleep.
            int iTotalCountCWA = 6;

            // Set only when no process named ObrotroReceiverUpdater is found, which also ends the
            // loop early.
            bool closedCRUFlag = false;
            do
            {
                if (Process.GetProcessesByName("ObrotroReceiverUpdater").Length == 0)
                {
                    closedCRUFlag = true;
                }
                else
                {
                    // Example: if the updater exits after 15 seconds, checks 1 and 2 each sleep 10
                    // seconds and check 3 sets the flag, about 20 seconds in all.
                    System.Threading.Thread.Sleep(10000);
                }
                iRetryCountCWA++;
            } while (iRetryCountCWA <= iTotalCountCWA && !closedCRUFlag);

            // The updater was still present at the sixth check: false is returned with the
            // registry and UserPrefs.CwaAutoUpdaterValue left as they were.
            if (!closedCRUFlag)
            {
                return false;
            }
            // Store existing AutoUpdateValue in User Preferences.
            if (RegistryUtilities.CheckRegKeyRegValueExists(CwaAutoUpdateRegKey, CwaAutoUpdateName))
            {
                InstallationEnvironment.UserPrefs.CwaAutoUpdaterValue = (string)RegistryUtilities.GetRegValue(CwaAutoUpdateRegKey, CwaAutoUpdateName);
            }
            // Written as the string True whether or not a value existed before.
            RegistryUtilities.SetRegValue(CwaAutoUpdateRegKey, CwaAutoUpdateName, "True", RegistryValueKind.String);
            return true;
        }
        /// <summary>
        /// Configures this component.
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            // Undoes DisableCwaAutoUpdater using the value it saved in the preferences, so it must
            // run after that method for an earlier value to return.
            Log.TraceMsg("Entering Configure() ObrotroWorkspaceAppComponent");
            // An empty saved value is treated the same as none and leads to deletion.
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.CwaAutoUpdaterValue))
            {
                RegistryUtilities.SetRegValue(CwaAutoUpdateRegKey, CwaAutoUpdateName, InstallationEnvironment.UserPrefs.CwaAutoUpdaterValue, RegistryValueKind.String);
            }
            else
            {
                // No earlier value was saved, so the Banned value written by DisableCwaAutoUpdater
                // is removed instead.
                RegistryUtilities.DeleteRegValue(CwaAutoUpdateRegKey, CwaAutoUpdateName);
            }
        }

        /// <summary>
        /// Gets the file version of CWA medias by reading the exe's version.
        /// </summary>
        ///<returns>Version </returns>
        private static string GetCwaMediaVersion()
        {
            // Fallback used when the executable is missing, has no file version or any step
            // throws; AlreadyInstalled parses the result with Version, so it must stay a valid
            // version string.
            string version = "0.0.0.0";
            try
            {
                string exe = Path.Combine(InstallationEnvironment.LayoutRoot, CwaPath);
                // A missing executable skips version reading and leaves the fallback.
                if (File.Exists(exe))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(exe);
                    if (versionInfo != null)
                    {
                        // FileVersion is null or empty when the file has no version resource;
                        // "0.0.0.0" is kept then, as new Version in AlreadyInstalled would throw.
                        version = string.IsNullOrEmpty(versionInfo.FileVersion) ? version : versionInfo.FileVersion;
                    }
                }
            }
            catch (Exception)
            {
                // Every exception is swallowed and the fallback returned, so a read failure here
                // never reaches AlreadyInstalled as an exception.
                return version;
            }
            return version;
        }
    }
}
