using System;
using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.UI.Common.ViewModels;
using Obrotro.MetaInstaller.WizardFramework.Pages;

namespace Obrotro.MetaInstaller.WizardFramework
{
    /// <summary>
    /// The wizard window's view model: Initialize fills Pages, and a wizard with no pages is not
    /// shown. Back, Next and Cancel move between the pages; IsFinished closes the window.
    /// </summary>
    public class MainWindowViewModel : BaseViewModel, IDisposable
    {
        private WizardPageViewModel currentPage;
        private bool isFinished;

        /// <summary>
        /// A wizard of the given pages; with none, Initialize gives it the pages of the job that
        /// InstallationEnvironment.InstallationMode names.
        /// </summary>
        public MainWindowViewModel(params WizardPageViewModel[] pages)
        {
            foreach (WizardPageViewModel page in pages)
            {
                Pages.Add(page);
            }

            BackCommand = new RelayCommand(GoBack, () => CurrentPage != null && CurrentPage.CanGoBack && Pages.IndexOf(CurrentPage) > 0);
            NextCommand = new RelayCommand(GoNext, () => CurrentPage != null && CurrentPage.CanGoNext);
            CancelCommand = new RelayCommand(Cancel, () => CurrentPage != null && CurrentPage.CanCancel);
        }

        public ObservableCollection<WizardPageViewModel> Pages { get; } = new ObservableCollection<WizardPageViewModel>();

        public WizardPageViewModel CurrentPage
        {
            get { return currentPage; }
            private set { SetProperty(ref currentPage, value); }
        }

        public RelayCommand BackCommand { get; }

        public RelayCommand NextCommand { get; }

        public RelayCommand CancelCommand { get; }

        /// <summary>
        /// True once the wizard is over (finished or canceled): the window closes.
        /// </summary>
        public bool IsFinished
        {
            get { return isFinished; }
            private set { SetProperty(ref isFinished, value); }
        }

        public bool Canceled { get; private set; }

        /// <summary>
        /// Installing: the groups, the folder, the summary, the progress and the result. Removing
        /// and reconfiguring: the same less the folder. A run resumed after a reboot goes straight
        /// on with the groups it was doing.
        /// </summary>
        public virtual void Initialize()
        {
            if (Pages.Count == 0)
            {
                InstallMode mode = InstallationEnvironment.InstallationMode;
                ProgressPageViewModel progress = new ProgressPageViewModel();
                Pages.Add(new ChooseGroupsPageViewModel(mode));
                if (mode == InstallMode.Install)
                {
                    Pages.Add(new InstallFolderPageViewModel());
                }
                Pages.Add(new SummaryPageViewModel(mode));
                Pages.Add(progress);
                Pages.Add(new FinishPageViewModel(progress));
            }

            WizardPageViewModel resumed = InstallationEnvironment.UserPrefs.InstallationResuming ? Pages.OfType<ProgressPageViewModel>().FirstOrDefault() : null;
            ShowPage(resumed ?? Pages.First());
        }

        public void GoNext()
        {
            if (!CurrentPage.OnNext())
            {
                return;
            }

            int next = Pages.IndexOf(CurrentPage) + 1;
            if (next < Pages.Count)
            {
                ShowPage(Pages[next]);
            }
            else
            {
                IsFinished = true;
            }
        }

        public void GoBack()
        {
            ShowPage(Pages[Pages.IndexOf(CurrentPage) - 1]);
        }

        public void Cancel()
        {
            if (CurrentPage.OnCancel())
            {
                Canceled = true;
                InstallationEnvironment.DeploymentCode = InstallResult.UserCanceled;
                IsFinished = true;
            }
        }

        /// <summary>
        /// The window's close box: Cancel where the page allows it, Finish on the last page, and
        /// nothing while an action runs that cannot stop at once.
        /// </summary>
        public void RequestClose()
        {
            if (CancelCommand.CanExecute(null))
            {
                Cancel();
            }
            else if (CurrentPage == Pages.Last() && NextCommand.CanExecute(null))
            {
                GoNext();
            }
        }

        /// <summary>
        /// Tells the buttons to ask their command again whether it applies (on the UI thread).
        /// </summary>
        public void UpdateButtons()
        {
            BackCommand.RaiseCanExecuteChanged();
            NextCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
        }

        private void ShowPage(WizardPageViewModel page)
        {
            page.Wizard = this;
            CurrentPage = page;
            // The visited pages are kept in the preferences, which are saved for a resume.
            WizardState.Of(InstallationEnvironment.UserPrefs).Visit(page.GetType().Name);
            page.OnShown();
            UpdateButtons();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The installation manager reports to the no-op UI again once the wizard is gone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            InstallationManager manager = InstallationEnvironment.Manager;
            if (disposing && manager != null && manager.UI is WizardPageViewModel page && Pages.Contains(page))
            {
                manager.UI = null;
            }
        }
    }
}
