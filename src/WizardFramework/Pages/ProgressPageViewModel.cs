using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obrotro.Console.CommonControls;

namespace Obrotro.MetaInstaller.WizardFramework.Pages
{
    /// <summary>
    /// Runs InstallationManager.DoAction on the chosen groups off the UI thread and shows its
    /// progress: InstallationManager reports to this page as its IInstallationUI. Cancel asks the
    /// manager to stop (it looks at Canceled between components); the finish page follows once
    /// the action has ended.
    /// </summary>
    public class ProgressPageViewModel : WizardPageViewModel, IInstallationUI
    {
        private IInstallableComponentGroup currentComponentGroup;
        private IInstallableComponent currentComponent;
        private GroupAction currentComponentGroupAction;
        private double estimatedTotalTime;
        private double stepsDone;
        private volatile bool canceled;
        private bool running;
        private bool started;

        public IInstallableComponentGroup CurrentComponentGroup
        {
            get { return currentComponentGroup; }
            set
            {
                currentComponentGroup = value;
                OnPropertyChanged(nameof(CurrentComponentGroup));
                OnPropertyChanged(nameof(Status));
            }
        }

        public IInstallableComponent CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                currentComponent = value;
                OnPropertyChanged(nameof(CurrentComponent));
                OnPropertyChanged(nameof(Status));
            }
        }

        public GroupAction CurrentComponentGroupAction
        {
            get { return currentComponentGroupAction; }
            set { SetProperty(ref currentComponentGroupAction, value); }
        }

        /// <summary>
        /// The cost of the whole action, which RecordComponentStepsDone counts down; setting it
        /// starts the count again.
        /// </summary>
        public double EstimatedTotalTime
        {
            get { return estimatedTotalTime; }
            set
            {
                estimatedTotalTime = value;
                stepsDone = 0;
                OnPropertyChanged(nameof(EstimatedTotalTime));
                OnPropertyChanged(nameof(Progress));
            }
        }

        public Exception Error { get; set; }

        public bool Canceled => canceled;

        /// <summary>
        /// True once the manager has reported a failure (ActionFailed).
        /// </summary>
        public bool Failed { get; private set; }

        /// <summary>
        /// The share of the estimated cost done, from 0 to 100.
        /// </summary>
        public double Progress => estimatedTotalTime <= 0 ? 0 : Math.Min(100, 100 * stepsDone / estimatedTotalTime);

        /// <summary>
        /// The component being worked on, or its group.
        /// </summary>
        public string Status => CurrentComponent?.Name ?? CurrentComponentGroup?.Name ?? string.Empty;

        /// <summary>
        /// The groups the manager has finished with, in order.
        /// </summary>
        public IList<string> FinishedGroups { get; private set; } = new string[0];

        /// <summary>
        /// The action's result, once it has ended.
        /// </summary>
        public InstallResult Result { get; private set; }

        public override bool CanGoBack => false;

        public override bool CanGoNext => false;

        public override bool CanCancel => running && !canceled;

        public void ActionStarted()
        {
            // A component reports progress of its own.
            OnPropertyChanged(nameof(Status));
        }

        public void ActionFinished()
        {
        }

        public void ActionFailed()
        {
            Failed = true;
            OnPropertyChanged(nameof(Failed));
        }

        public void AllGroupActionsFinished()
        {
            if (CurrentComponentGroup != null && !FinishedGroups.Contains(CurrentComponentGroup.Name))
            {
                // A new list each time, so a view reading it on the UI thread never sees it change.
                FinishedGroups = FinishedGroups.Concat(new[] { CurrentComponentGroup.Name }).ToArray();
                OnPropertyChanged(nameof(FinishedGroups));
            }
        }

        public void AllActionsFinished()
        {
            stepsDone = estimatedTotalTime;
            OnPropertyChanged(nameof(Progress));
        }

        public void RecordComponentStepsDone(double seconds)
        {
            stepsDone += seconds;
            OnPropertyChanged(nameof(Progress));
        }

        /// <summary>
        /// Starts the action the first time the page is shown, on a thread of its own (STA, as
        /// the UI thread, for the components that show dialogs).
        /// </summary>
        public override void OnShown()
        {
            if (started)
            {
                return;
            }

            started = running = true;
            List<IInstallableComponentGroup> groups = new List<IInstallableComponentGroup>(InstallationEnvironment.UserPrefs.PreselectedComponents);
            Thread worker = new Thread(() => Finish(Run(groups))) { IsBackground = true, Name = "Installation" };
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        public override bool OnCancel()
        {
            canceled = true;
            UpdateButtons();
            return false;
        }

        /// <summary>
        /// Does what the quiet path does around DoAction, less the reboot, which the finish page
        /// does: an exception ends the action as failed (canceled when the user asked for it).
        /// </summary>
        public InstallResult Run(ICollection<IInstallableComponentGroup> groups)
        {
            InstallResult result;
            InstallationEnvironment.Manager.UI = this;
            try
            {
                result = InstallationEnvironment.Manager.DoAction(groups);
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
                Error = ex;
                result = canceled ? InstallResult.UserCanceled : InstallResult.Failed;
            }

            InstallationEnvironment.DeploymentCode = result;
            Log.TraceMsg("Installation Manager returned ~{0}", result);
            if (CoreUtilities.IsVdaMetaInstaller && result != InstallResult.PartialSuccessAndRebootNeeded)
            {
                CoreUtilities.RestoreSavedServiceStartTypeAndStart(InstallationEnvironment.UserPrefs.WuauservServiceStartType);
                CoreUtilities.RestoreSavedServiceStartTypeAndStart(InstallationEnvironment.UserPrefs.VdaServiceStartType);
            }
            return result;
        }

        private void Finish(InstallResult result)
        {
            CommonControlsInitialization.RunOnUIThread(() =>
            {
                Result = result;
                running = false;
                Wizard.GoNext();
            });
        }
    }
}
