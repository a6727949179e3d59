/*
 * Declares an optional prerequisite component that creates a system backup or restore point
 * instead of installing an MSI. Install runs a precheck, then runs the external restore tool, and
 * opens a package analytics event that is closed as failed or succeeded. AlreadyInstalled reports
 * whether a valid restore exists, while AVersionIsInstalled is always false, so the component is
 * treated as install-only. Remove does nothing, and PostInstall disables VDA services and the
 * Windows Update service. Installation is refused on multi-session server-capable systems.
 */
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using System;
using System.Globalization;
using System.Linq;

namespace Obrotro.MetaInstaller.VdaComponents.Components
{
    /// <summary>
    /// Creates Windows NT Backup of volumes containing the VDA Install Folder.
    /// </summary>
    public sealed class CtxBackupComponent : InstallableComponent
    {
        /// <summary>
        /// The values are single bits, so results can be combined. For example, 0x2 | 0x4 = 0x6
        /// means both the WSB feature is missing and System Restore is disabled; Success (0) means
        /// no bit is set.
        /// </summary>
        [Flags]
        public enum PrecheckErrorFlags
        {
            Success = 0x0,
            PowershellNotInstalled = 0x1,
            WSBFeatureNotInstalled = 0x2,
            SystemRestoreDisabled = 0x4,
            Unknown = 0x8,
            DependentServicesStopped = 0x10,
            VssWriterIssue = 0x20,
            WindowsDefenderVersionError = 0x40,
        }

        /// <summary>
        /// A fixed 250-second estimate, far above the MSI components, because creating a backup is
        /// the slow step here.
        /// </summary>
        public override double InstallCost
        {
            get
            {
                return 250;
            }
        }

        public override double ConfigureCost
        {
            get
            {
                return 0;
            }
        }

        public override double UninstallCost
        {
            get
            {
                return 0;
            }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentCtxBackup; }
        }

        public override bool IsOptionalComponent { get { return true; } }
        public override bool IsPrerequisite { get { return true; } }

        public CtxBackupComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Considered installed whenever a valid restore can already be found, not by any product
        /// lookup.
        /// </summary>
        public override bool AlreadyInstalled
        {
            /* valid backup check */
            get { return CoreUtilities.ValidRestoreCheck(); }
        }

        public override bool AVersionIsInstalled
        {
            /* this is "install-only" component. */
            get { return false; }
        }


        public override void Install(InstallationContext context)
        {
            // The analytics event is opened before the precheck so it can be closed on the
            // precheck failure path and on the success and failure paths of the backup.
            PkgEvent backupCreationEvent = Session.Controller.NewPkgEvent("PRQcomFe", "enable", this.GetType().Name);

            Log.TraceMsg("<BACKUP> Precheck - checking if the machine is configured to allow Windows backup or restore points.");
            PrecheckResult backupPrecheck = CoreUtilities.GetBackupRestorePrecheckResult(false);
            // Only the exact status string FAIL stops the install; any other status goes ahead
            // with the backup.
            if (backupPrecheck.Status == "FAIL")
            {
                // The message combines the actual precheck finding with its fix suggestion. It is
                // used both as the event detail, closed with code 13, and as the exception text.
                string errMsg = String.Concat("Precheck failed - ", backupPrecheck.Actual, " Fix suggestion: ", backupPrecheck.FixSuggestion);
                Session.Controller
                    .ClosePkgEvent(backupCreationEvent, 13, errMsg, false);
                throw new MetaInstallerException(errMsg, this, "Precheck failed");
            }

            Log.TraceMsg(String.Format("<BACKUP> Creating restore point for: {0}::{1}",
                        InstallationEnvironment.DeploymentType,
                        InstallationEnvironment.UnderlyingInstallMode));

            // The -log switch is added only when the user has set LogPath, and its value is
            // Log.DefaultLogPath in quotes; otherwise nothing is appended.
            string logOption = (string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.LogPath) ? "" : " -log \"" + Log.DefaultLogPath + "\"");
            int exitCode;
            if (CoreUtilities.ExRestore(out exitCode, "-status -enable -startsvc -backup" + logOption, false))
            {
                /* backup created */
                Log.TraceMsg(String.Format("<BACKUP> Created restore point for: {0}::{1}",
                            InstallationEnvironment.DeploymentType,
                            InstallationEnvironment.UnderlyingInstallMode));

                // All three restore flags are set together only after the tool reports success.
                InstallationEnvironment.UserPrefs.RollbackPointExists = true;
                InstallationEnvironment.UserPrefs.EnableRestore = true;
                InstallationEnvironment.UserPrefs.ValidRestorePoint = true;
                Session.Controller.ClosePkgEvent(backupCreationEvent, "succeeded", true);
            }
            else
            {
                // Exit code 3010 is the Windows success-but-reboot-required code. It schedules an
                // immediate reboot and returns without throwing, so the install is not treated as
                // failed.
                if(3010 == exitCode)
                {
                    Log.TraceMsg("CtxBackup requires a reboot to create backup for failed VSS Writers.");
                    context.RecordRebootEvent(RebootLevel.ImmediateReboot, this.Name);
                    return;
                }

                /* failed to create */
                Log.TraceErr(String.Format("<BACKUP> Failed to create restore point for: {0}::{1}",
                            InstallationEnvironment.DeploymentType,
                            InstallationEnvironment.UnderlyingInstallMode));

                Session.Controller.ClosePkgEvent(backupCreationEvent, "failed", false);
                // The message is formatted with the component name and the current
                // RollbackPointExists value. That value is whatever it held before this call,
                // because it is only set to true on the success path.
                throw new MetaInstallerException(
                    String.Format(
                        CultureInfo.CurrentCulture,
                        Properties.Resources.ComponentInstallFailed,
                        this.Name,
                        InstallationEnvironment.UserPrefs.RollbackPointExists),
                    this,
                    "Get-ComputerRestorePoint failed to create a restore point.");
            }
        }

        public override void PostInstall()
        {
            // Runs after installation so that VDA services and Windows Update are disabled once
            // the backup step has finished.
            CoreUtilities.DisableVdaServices();
            CoreUtilities.DisableWindowsUpdateService();
        }

        /// <summary>
        /// Left empty, so uninstalling never touches or restores from the backup.
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            /* nothing to do (do not use restore point for uninstall) */
        }

        /// <summary>
        /// Returns false outright on server-capable multi-session systems; every other system falls
        /// back to the base class decision.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // Disable system restore for Windows >= 10 multi-session OS's.
            // Not currently supported as per https://support.microsoft.com/en-us/windows/back-up-and-restore-in-windows-5da25a94-c045-5dcc-bb80-aa2febcd7ceb
            if (CoreUtilities.IsAppServerClientCapable)
            {
                Log.TraceMsg("Disabling System Restore as not currently supported on Windows 10/11 Multi Session OS’s.");
                return false;
            }
            else
            {
                return base.CanInstallOnThisMachine();
            }

        }

        /// <summary>
        /// Nothing is added, so this component has no prerequisites of its own.
        /// </summary>
        protected override void InitializeDependencies()
        {
            /* no dependencies */
        }
    }
}
