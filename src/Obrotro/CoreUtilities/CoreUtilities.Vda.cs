using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.VdaComponents.Components;
using PrecheckErrorFlags = Obrotro.MetaInstaller.VdaComponents.Components.CtxBackupComponent.PrecheckErrorFlags;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// VDA pre-checks, the removal of retired VDA parts, and the backup taken before a VDA
    /// installation with the rollback to it when the installation fails.
    /// </summary>
    public static partial class CoreUtilities
    {
        /// <summary>
        /// Upgrade code of the Personal vDisk package (personalvDisk_x64.msi), which this VDA no
        /// longer supports.
        /// </summary>
        private const string PvdUpgradeCode = "{9F62F192-E0FB-4615-A686-BD79D40E8970}";
        private const string PvdMsiName = "personalvDisk_x64.msi";

        /// <summary>
        /// Text in the Programs and Features name of the AppDisk VDA plug-in, which this VDA no
        /// longer supports.
        /// </summary>
        private const string AppDiskPluginDisplayNameMark = "AppDisk";

        /// <summary>
        /// Process name of the Workspace app updater.
        /// </summary>
        private const string WorkspaceAppUpdaterProcess = "ObrotroReceiverUpdater";

        /// <summary>
        /// The backup tool of the installation media, a PowerShell script. Its switches: -status,
        /// -enable (turn on System Restore or Windows Server Backup), -startsvc (start the
        /// services the backup needs), -backup, -restore, -cleanup, -precheck and -log "FOLDER".
        /// It exits with 0 on success, 3010 when a restart is needed first, and for -precheck
        /// with the CtxBackupComponent.PrecheckErrorFlags of the problems found.
        /// </summary>
        private const string BackupToolPath = @"Support\CtxBackup\CtxBackup.ps1";

        /// <summary>Win32 error: the file was not found.</summary>
        private const int ErrorFileNotFound = 2;

        #region Pre-checks

        /// <summary>
        /// The checks made before a VDA is installed, upgraded or removed.
        /// </summary>
        public enum VdaPreCheckTestsCase
        {
            /// <summary>Passes when the Windows Media feature is there (not an N/KN edition
            /// without it) or the user acknowledged its absence.</summary>
            WindowsN,
            /// <summary>Passes when HKLM\Software\Wow6432Node\Obrotro\EUEM\LoggedEvents is absent
            /// or can be read (CTX215992).</summary>
            Euem,
            /// <summary>Passes unless a Visual C++ runtime is only partly installed, one of its
            /// two packages being newer than the media's.</summary>
            CppRuntime,
            /// <summary>Passes when the Print Spooler service exists (CTX241337).</summary>
            Spooler,
            /// <summary>True when Personal vDisk is installed.</summary>
            IsPvdInstalled,
            /// <summary>True when the AppDisk plug-in is installed.</summary>
            AppDiskPluginInstalled,
            /// <summary>Passes when the Workspace app is not updating itself; its updater is then
            /// kept from starting until the Workspace app is configured.</summary>
            CWAAutoUpdate
        }

        /// <summary>
        /// Runs one of the VDA pre-checks; see VdaPreCheckTestsCase for what each answers.
        /// </summary>
        public static bool VdaPreCheckTests(VdaPreCheckTestsCase testCase)
        {
            bool result;
            switch (testCase)
            {
                case VdaPreCheckTestsCase.WindowsN:
                    result = InstallationEnvironment.IsWindowsMediaFeatureInstalled ||
                             InstallationEnvironment.UserPrefs.UserOverridenMediaFeature;
                    break;

                case VdaPreCheckTestsCase.Euem:
                    result = IsEuemKeyReadable();
                    break;

                case VdaPreCheckTestsCase.CppRuntime:
                    result = !IsVCRuntimePartlyInstalled(InstallationEnvironment.Manager.GetComponent<Prerequisites.VCRuntimeComponent>()) &&
                             !IsVCRuntimePartlyInstalled(InstallationEnvironment.Manager.GetComponent<Prerequisites.VCRuntimeComponent32>());
                    break;

                case VdaPreCheckTestsCase.Spooler:
                    result = DoesServiceExist("Spooler");
                    break;

                case VdaPreCheckTestsCase.IsPvdInstalled:
                    result = Msi.IsUpgradeCodeInstalled(PvdUpgradeCode, MsiVersion.Min, MsiVersion.Max);
                    break;

                case VdaPreCheckTestsCase.AppDiskPluginInstalled:
                    result = FindAppDiskPluginProducts().Count > 0;
                    break;

                case VdaPreCheckTestsCase.CWAAutoUpdate:
                    result = IsWorkspaceAppNotUpdating();
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(testCase), testCase, null);
            }

            Log.TraceMsg("VDA pre-check {0}: {1}", testCase, result);
            return result;
        }

        private static bool IsEuemKeyReadable()
        {
            const string euemKey = @"SOFTWARE\Wow6432Node\Obrotro\EUEM\LoggedEvents";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(euemKey))
                {
                    if (key != null)
                    {
                        key.GetValueNames();
                    }

                    return true;
                }
            }
            catch (SecurityException e)
            {
                Log.TraceErr("HKLM\\{0} cannot be read: {1}", euemKey, e.Message);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                Log.TraceErr("HKLM\\{0} cannot be read: {1}", euemKey, e.Message);
                return false;
            }
        }

        private static bool IsVCRuntimePartlyInstalled(ComponentBase.VCRuntimeComponent runtime)
        {
            if (runtime == null)
            {
                return false;
            }

            bool minimumNewer = runtime.IsInstalledMinimumRuntimeNewer();
            bool additionalNewer = runtime.IsInstalledAdditionalRuntimeNewer();
            if (minimumNewer != additionalNewer)
            {
                Log.TraceErr("{0} is partly installed: minimum runtime current {1}, additional runtime current {2}.", runtime.Name, minimumNewer, additionalNewer);
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the Workspace app is part of the installation, ObrotroWorkspaceAppComponent
        /// waits up to a minute for its updater to end and bans it until the component is
        /// configured; otherwise the updater only has to be gone within that minute.
        /// </summary>
        private static bool IsWorkspaceAppNotUpdating()
        {
            ObrotroWorkspaceAppComponent workspaceApp = InstallationEnvironment.Manager.GetComponent<ObrotroWorkspaceAppComponent>();
            if (workspaceApp != null && !InstallationManager.IsComponentInExcludeList(workspaceApp))
            {
                return workspaceApp.DisableCwaAutoUpdater();
            }

            for (int attempt = 1; attempt <= 6; attempt++)
            {
                if (Process.GetProcessesByName(WorkspaceAppUpdaterProcess).Length == 0)
                {
                    return true;
                }

                System.Threading.Thread.Sleep(10000);
            }

            return false;
        }

        #endregion

        #region Retired VDA parts

        /// <summary>
        /// Removes Personal vDisk, which the user agreed to (/REMOVE_PVD_ACK). A failure is
        /// thrown by Msi.RemoveProduct.
        /// </summary>
        public static void RemovePvdMsi(InstallationContext context)
        {
            Log.TraceMsg("Removing Personal vDisk.");
            Msi.RemoveProductsWithUpgradeCode(context, PvdUpgradeCode, PvdMsiName);
        }

        /// <summary>
        /// Removes the AppDisk plug-in, which the user agreed to (/REMOVE_APPDISK_ACK). A failure
        /// is thrown by Msi.RemoveProduct.
        /// </summary>
        public static void RemoveAppDiskPluginMsi(InstallationContext context)
        {
            foreach (KeyValuePair<string, string> product in FindAppDiskPluginProducts())
            {
                Log.TraceMsg("Removing {0} ({1}).", product.Value, product.Key);
                Msi.RemoveProduct(context, product.Key, product.Value + ".msi");
            }
        }

        /// <summary>
        /// The Windows Installer products whose Programs and Features name contains "AppDisk":
        /// product code and name, from the Uninstall keys of both registry views.
        /// </summary>
        private static Dictionary<string, string> FindAppDiskPluginProducts()
        {
            Dictionary<string, string> products = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string uninstallKey in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(uninstallKey))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        foreach (string productCode in key.GetSubKeyNames())
                        {
                            Guid unused;
                            if (!Guid.TryParse(productCode, out unused))
                            {
                                continue;
                            }

                            using (RegistryKey product = key.OpenSubKey(productCode))
                            {
                                string displayName = product?.GetValue("DisplayName") as string;
                                if (displayName != null &&
                                    displayName.IndexOf(AppDiskPluginDisplayNameMark, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    products[productCode] = displayName;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("HKLM\\{0} could not be read: {1}", uninstallKey, e.Message);
                }
            }

            return products;
        }

        /// <summary>
        /// Removes what was put down to resume setup after a restart (the saved preferences, the
        /// RunOnce entry and the copy of setup in the reboot folder) when no restart will follow,
        /// because the user asked for none.
        /// </summary>
        /// <param name="installResult">The result of the installation (an InstallResult), for
        /// the log.</param>
        public static void RemovedHadronFiles(int installResult)
        {
            Log.TraceMsg("No restart will follow ({0}); removing the files kept to resume setup.", (InstallResult)installResult);

            string resumeFile = null;
            try
            {
                resumeFile = InstallationEnvironment.Manager.ResumePrefsFilePath;
                if (File.Exists(resumeFile))
                {
                    File.Delete(resumeFile);
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("The resume file {0} could not be deleted: {1}", resumeFile, e.Message);
            }

            try
            {
                using (RegistryKey runOnce = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true))
                {
                    runOnce?.DeleteValue("!XenDesktopSetup", false);
                }
            }
            catch (Exception e)
            {
                Log.TraceErr("The RunOnce entry of setup could not be deleted: {0}", e.Message);
            }

            if (!string.IsNullOrEmpty(resumeFile))
            {
                RemoveDirectoryRecursiveDelayed(Path.GetDirectoryName(resumeFile));
            }
        }

        #endregion

        #region Backup and restore

        /// <summary>
        /// True when this installation already took a backup that can be restored (it survives a
        /// restart in the preferences saved for resuming), so no second one is taken.
        /// </summary>
        public static bool ValidRestoreCheck()
        {
            UserPreferences prefs = InstallationEnvironment.UserPrefs;
            bool valid = prefs.RollbackPointExists && prefs.ValidRestorePoint;
            Log.TraceMsg("<BACKUP> Valid restore point from this installation: {0}", valid);
            return valid;
        }

        /// <summary>
        /// Asks the backup tool whether a backup (or a restore) can be made on this machine
        /// ("-precheck", with "-restore" for a restore).
        /// </summary>
        /// <param name="forRestore">True to check for a restore rather than a backup.</param>
        /// <returns>Status "PASS" or "FAIL", what was found (the PrecheckErrorFlags) and how to
        /// fix it.</returns>
        public static PrecheckResult GetBackupRestorePrecheckResult(bool forRestore)
        {
            PrecheckErrorFlags flags;
            PrecheckErrorFlags startFailure;
            int exitCode = RunBackupTool(forRestore ? "-precheck -restore" : "-precheck", true, out startFailure);
            if (startFailure != PrecheckErrorFlags.Success)
            {
                flags = startFailure;
            }
            else
            {
                const int allFlags = (int)(PrecheckErrorFlags.PowershellNotInstalled | PrecheckErrorFlags.WSBFeatureNotInstalled |
                                           PrecheckErrorFlags.SystemRestoreDisabled | PrecheckErrorFlags.Unknown |
                                           PrecheckErrorFlags.DependentServicesStopped | PrecheckErrorFlags.VssWriterIssue |
                                           PrecheckErrorFlags.WindowsDefenderVersionError);
                flags = exitCode >= 0 && (exitCode & ~allFlags) == 0 ? (PrecheckErrorFlags)exitCode : PrecheckErrorFlags.Unknown;
            }

            List<string> fixes = new List<string>();
            if (flags.HasFlag(PrecheckErrorFlags.PowershellNotInstalled))
            {
                fixes.Add("Install Windows PowerShell.");
            }

            if (flags.HasFlag(PrecheckErrorFlags.WSBFeatureNotInstalled))
            {
                fixes.Add("Turn on the Windows Server Backup feature.");
            }

            if (flags.HasFlag(PrecheckErrorFlags.SystemRestoreDisabled))
            {
                fixes.Add("Turn on System Restore for the system drive.");
            }

            if (flags.HasFlag(PrecheckErrorFlags.DependentServicesStopped))
            {
                fixes.Add("Start the Volume Shadow Copy and Microsoft Software Shadow Copy Provider services.");
            }

            if (flags.HasFlag(PrecheckErrorFlags.VssWriterIssue))
            {
                fixes.Add("Restart the machine to reset the VSS writers that are in a failed state.");
            }

            if (flags.HasFlag(PrecheckErrorFlags.WindowsDefenderVersionError))
            {
                fixes.Add("Update Microsoft Defender.");
            }

            if (flags.HasFlag(PrecheckErrorFlags.Unknown))
            {
                fixes.Add("See the setup log " + Log.DefaultLogFilePath + ".");
            }

            PrecheckResult result = new PrecheckResult
            {
                Criteria = forRestore ? "Restore of a Windows backup" : "Windows backup or restore point",
                Actual = flags.ToString(),
                Status = flags == PrecheckErrorFlags.Success ? "PASS" : "FAIL",
                FixSuggestion = string.Join(" ", fixes)
            };
            Log.TraceMsg("<BACKUP> Precheck: {0} {1} {2}", result.Status, result.Actual, result.FixSuggestion);
            return result;
        }

        /// <summary>
        /// Runs the backup tool of the installation media (Support\CtxBackup\CtxBackup.ps1, with
        /// "powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File"), for
        /// example with "-status -enable -startsvc -backup" to take a backup.
        /// </summary>
        /// <param name="exitCode">The tool's exit code: 0 success, 3010 a restart is needed
        /// first; 2 when the tool or PowerShell could not be found.</param>
        /// <param name="arguments">The tool's switches.</param>
        /// <param name="hideWindow">True to run it without a window.</param>
        /// <returns>True when the tool succeeded.</returns>
        public static bool ExRestore(out int exitCode, string arguments, bool hideWindow)
        {
            PrecheckErrorFlags startFailure;
            exitCode = RunBackupTool(arguments, hideWindow, out startFailure);
            if (startFailure != PrecheckErrorFlags.Success)
            {
                exitCode = ErrorFileNotFound;
            }

            Log.TraceMsg("<BACKUP> {0} -> {1}", arguments, exitCode);
            return exitCode == 0;
        }

        /// <param name="startFailure">Success when the tool ran; PowershellNotInstalled when
        /// PowerShell could not be started; Unknown when the tool is not on the media.</param>
        private static int RunBackupTool(string arguments, bool hideWindow, out PrecheckErrorFlags startFailure)
        {
            string tool = GetPrereqFullPath(BackupToolPath);
            if (string.IsNullOrEmpty(tool))
            {
                startFailure = PrecheckErrorFlags.Unknown;
                return ErrorFileNotFound;
            }

            try
            {
                startFailure = PrecheckErrorFlags.Success;
                return RunProcessSync("powershell.exe",
                    string.Format(CultureInfo.InvariantCulture, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{0}\" {1}", tool, arguments),
                    true, null, hideWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal, false);
            }
            catch (Win32Exception e)
            {
                Log.TraceErr("<BACKUP> PowerShell could not be started: {0}", e.Message);
                startFailure = PrecheckErrorFlags.PowershellNotInstalled;
                return ErrorFileNotFound;
            }
        }

        /// <summary>
        /// At the end of a VDA setup run that took a backup: when the installation failed, the
        /// machine is rolled back to the backup ("-restore"); when it succeeded and the user asked
        /// for it, the backup is removed ("-cleanup"). Nothing is done while the installation goes
        /// on after a restart, and it is done once per run, however often it is called.
        /// </summary>
        /// <param name="result">The result of the run.</param>
        public static void DoRestoreOrCleanup(InstallResult result)
        {
            UserPreferences prefs = InstallationEnvironment.UserPrefs;
            if (!IsVdaMetaInstaller || InstallationEnvironment.IsCtxBackupRestoreCalled ||
                !prefs.RollbackPointExists || InstallationEnvironment.WillContinueAfterReboot)
            {
                return;
            }

            InstallationEnvironment.IsCtxBackupRestoreCalled = true;
            string logOption = string.IsNullOrEmpty(prefs.LogPath) ? string.Empty : " -log \"" + Log.DefaultLogPath + "\"";
            int exitCode;

            if (InstallationEnvironment.DeploymentFailed(result))
            {
                if (prefs.EnableRestore && prefs.ValidRestorePoint && !prefs.RollbackAttempted)
                {
                    Log.TraceMsg("<BACKUP> The installation failed ({0}); restoring the backup.", result);
                    prefs.RollbackAttempted = true;
                    if (!ExRestore(out exitCode, "-restore" + logOption, false))
                    {
                        Log.TraceErr("<BACKUP> The backup could not be restored, exit code {0}.", exitCode);
                    }
                }
            }
            else if (prefs.EnableRestoreCleanup)
            {
                Log.TraceMsg("<BACKUP> The installation ended with {0}; removing the backup.", result);
                if (ExRestore(out exitCode, "-cleanup" + logOption, true))
                {
                    prefs.RollbackPointExists = false;
                    prefs.ValidRestorePoint = false;
                }
                else
                {
                    Log.TraceErr("<BACKUP> The backup could not be removed, exit code {0}.", exitCode);
                }
            }
        }

        #endregion
    }
}
