using System.Globalization;
using Obrotro.Console.CommonControls.ErrorHandling;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.WizardFramework.Pages
{
    /// <summary>
    /// The result of the action, in the words the quiet path prints, and its error if any. When a
    /// restart is due, Finish restarts the machine unless /NOREBOOT was given.
    /// </summary>
    public class FinishPageViewModel : WizardPageViewModel
    {
        private readonly ProgressPageViewModel progress;

        public FinishPageViewModel(ProgressPageViewModel progress)
        {
            this.progress = progress;
        }

        public InstallResult Result => progress.Result;

        public string Message { get; private set; }

        /// <summary>
        /// The error that stopped the action (shown through ErrorView); null when there was none.
        /// </summary>
        public ErrorViewModel Error { get; private set; }

        public override bool CanGoBack => false;

        public override bool CanCancel => false;

        public override string NextText => "_Finish";

        public bool RebootNeeded => Result == InstallResult.SuccessRebootNeeded ||
                                    Result == InstallResult.PartialSuccessAndRebootNeeded ||
                                    Result == InstallResult.FailureAndRebootNeeded;

        public override void OnShown()
        {
            Message = MessageFor(Result);
            Error = progress.Error == null ? null : new ErrorViewModel(progress.Error);
            OnPropertyChanged(nameof(Message));
            OnPropertyChanged(nameof(Error));
        }

        public override bool OnNext()
        {
            if (RebootNeeded)
            {
                if (!InstallationEnvironment.UserPrefs.NoReboot)
                {
                    // Does not return once Windows accepts the restart.
                    CoreUtilities.Reboot(Result);
                }
                else if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    // No reboot to resume after: the files put down for it go.
                    CoreUtilities.RemovedHadronFiles((int)Result);
                }
            }
            return true;
        }

        public static string MessageFor(InstallResult result)
        {
            switch (result)
            {
                case InstallResult.Success:
                    return Resources.Main_Return_Success;
                case InstallResult.SuccessRebootNeeded:
                case InstallResult.PartialSuccessAndRebootNeeded:
                    return InstallationEnvironment.UserPrefs.NoReboot ? Resources.Main_Return_RebootRequired : Resources.RebootNeeded_Rebooting;
                case InstallResult.PartialSuccess:
                    return string.Format(CultureInfo.CurrentCulture, Resources.Main_Return_PartiallyComplete, Log.DefaultLogPath);
                case InstallResult.FailureAndRebootNeeded:
                    return string.Format(CultureInfo.CurrentCulture, Resources.Main_Return_PartiallyCompleteRebootNeeded, Log.DefaultLogPath);
                case InstallResult.UserCanceled:
                case InstallResult.Aborted:
                case InstallResult.FailedPrecheck:
                case InstallResult.AbortedPendingRebootCheck:
                    return string.Format(CultureInfo.CurrentCulture, Resources.Main_Return_Aborted, Log.EventReason, Log.DefaultLogPath);
                default:
                    return string.Format(CultureInfo.CurrentCulture, Resources.Main_Return_Failure, Log.DefaultLogPath);
            }
        }
    }
}
