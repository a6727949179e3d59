/*
 * Drives the installer wizard's view model without a window and checks what it does to the shared
 * static InstallationEnvironment. Each test registers fake component groups, sets the install
 * mode, then creates and initializes a MainWindowViewModel and moves it through its pages with
 * NextCommand and BackCommand. The constructor and Dispose reset the shared preferences, group
 * list, mode and manager, so one test's setup does not carry into the next. FakeGroup returns
 * fixed answers for machine eligibility and install state, and those answers decide which choices
 * the first page offers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.WizardFramework;
using Obrotro.MetaInstaller.WizardFramework.Pages;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    /// <summary>
    /// The wizard's rules that need no window, through the view model the program creates
    /// (ProductMetaInstallerApplication.CreateWizardViewModel gives a new MainWindowViewModel).
    /// </summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// Keeps the environment's manager as it was before the test, so Dispose can put it back
        /// after a test replaces it with a real InstallationManager.
        /// </summary>
        private readonly InstallationManager manager = InstallationEnvironment.Manager;

        public WizardTests()
        {
            // Fresh preferences for each test. The folder page test expects this default folder to
            // be shown first.
            InstallationEnvironment.UserPrefs = new UserPreferences { UIMode = InstallUIMode.Normal, InstallDirectory = @"C:\Program Files\Obrotro" };
            InstallationEnvironment.AvailableInstallationGroups.Clear();
        }

        public void Dispose()
        {
            InstallationEnvironment.AvailableInstallationGroups.Clear();
            InstallationEnvironment.InstallationMode = InstallMode.Install;
            InstallationEnvironment.Manager = manager;
        }

        private static UserPreferences Prefs => InstallationEnvironment.UserPrefs;

        /// <summary>
        /// Registers the fake in the environment as well as returning it. The tests index
        /// page.Groups by position, so they rely on the page keeping the order in which groups were
        /// registered.
        /// </summary>
        private static FakeGroup Group(string name, bool canInstall = true, InstallState state = InstallState.NotInstalled)
        {
            FakeGroup group = new FakeGroup(name, canInstall, state);
            InstallationEnvironment.AvailableInstallationGroups.Add(group);
            return group;
        }

        /// <summary>
        /// The mode is set before the wizard is created and initialized, and the page list the
        /// tests check follows it.
        /// </summary>
        private static MainWindowViewModel Start(InstallMode mode)
        {
            InstallationEnvironment.InstallationMode = mode;
            MainWindowViewModel wizard = new MainWindowViewModel();
            wizard.Initialize();
            return wizard;
        }

        [Fact]
        public void GroupsArePreselectedFromThePreferencesAndOnlyThoseThatCanInstallMayBeChosen()
        {
            FakeGroup broker = Group("Broker");
            FakeGroup studio = Group("Studio");
            FakeGroup license = Group("License", canInstall: false);
            Prefs.PreselectedComponents.Add(broker);
            Prefs.PreselectedComponents.Add(license);

            MainWindowViewModel wizard = Start(InstallMode.Install);
            ChooseGroupsPageViewModel page = Assert.IsType<ChooseGroupsPageViewModel>(wizard.CurrentPage);

            // License was preselected but cannot install on this machine, so it is neither
            // available nor selected.
            Assert.Equal(new[] { true, true, false }, page.Groups.Select(choice => choice.IsAvailable));
            Assert.Equal(new[] { true, false, false }, page.Groups.Select(choice => choice.IsSelected));
            // Selecting an unavailable choice is ignored, so the setter does not simply store the
            // value.
            page.Groups[2].IsSelected = true;
            Assert.False(page.Groups[2].IsSelected);
            page.Groups[0].IsSelected = false;
            // With nothing selected, Next is disabled. Back is disabled on the first page.
            Assert.False(wizard.NextCommand.CanExecute(null));
            Assert.False(wizard.BackCommand.CanExecute(null));

            page.Groups[1].IsSelected = true;
            wizard.NextCommand.Execute(null);

            // Leaving the page rewrites the preselected list to exactly the current choices:
            // Broker was deselected and License never counted, so only Studio remains.
            Assert.Equal(new IInstallableComponentGroup[] { studio }, Prefs.PreselectedComponents);
            Assert.IsType<InstallFolderPageViewModel>(wizard.CurrentPage);
        }

        [Fact]
        public void RemovalOffersTheInstalledGroupsAndNoFolderAndClosingCancels()
        {
            Group("Broker", state: InstallState.Installed);
            Group("Studio");

            MainWindowViewModel wizard = Start(InstallMode.Remove);
            ChooseGroupsPageViewModel page = Assert.IsType<ChooseGroupsPageViewModel>(wizard.CurrentPage);

            // In removal mode, availability follows install state, so only the installed Broker is
            // offered.
            Assert.Equal(new[] { true, false }, page.Groups.Select(choice => choice.IsAvailable));
            // Removal has no folder page.
            Assert.Equal(new[] { typeof(ChooseGroupsPageViewModel), typeof(SummaryPageViewModel), typeof(ProgressPageViewModel), typeof(FinishPageViewModel) },
                         wizard.Pages.Select(p => p.GetType()));

            // Closing before the action has run counts as a cancel and sets the deployment code to
            // UserCanceled.
            wizard.RequestClose();
            Assert.True(wizard.IsFinished && wizard.Canceled);
            Assert.Equal(InstallResult.UserCanceled, InstallationEnvironment.DeploymentCode);
        }

        [Fact]
        public void TheFolderIsCheckedAsInstallDirIsOnTheCommandLine()
        {
            Prefs.PreselectedComponents.Add(Group("Broker"));
            Environment.SetEnvironmentVariable("UserProfile", @"C:\Users\admin");
            try
            {
                MainWindowViewModel wizard = Start(InstallMode.Install);
                wizard.NextCommand.Execute(null);
                InstallFolderPageViewModel page = Assert.IsType<InstallFolderPageViewModel>(wizard.CurrentPage);
                Assert.Equal(@"C:\Program Files\Obrotro", page.InstallDirectory);
                Assert.Null(page.Error);

                // A path without a drive root is rejected, and the error blocks Next.
                page.InstallDirectory = @"Program Files\Obrotro";
                Assert.Equal(Resources.InvalidInstallDir, page.Error);
                Assert.False(wizard.NextCommand.CanExecute(null));

                page.InstallDirectory = @"C:\Users\Admin\Obrotro";
                Assert.Equal(Resources.ValidateInstallPathUSERPROFILE, page.Error);

                // The trailing space is trimmed before the folder is stored in the preferences and
                // shown on the summary.
                page.InstallDirectory = @"D:\Obrotro ";
                wizard.NextCommand.Execute(null);
                Assert.Equal(@"D:\Obrotro", Prefs.InstallDirectory);
                SummaryPageViewModel summary = Assert.IsType<SummaryPageViewModel>(wizard.CurrentPage);
                Assert.Equal(new[] { "Broker" }, summary.Groups);
                Assert.Equal(@"D:\Obrotro", summary.InstallDirectory);

                wizard.BackCommand.Execute(null);
                // Back returns the same page instance, so what the user typed survives the round
                // trip.
                Assert.Same(page, wizard.CurrentPage);
            }
            finally
            {
                // Runs even when an assertion fails, so the variable does not reach other tests.
                Environment.SetEnvironmentVariable("UserProfile", null);
            }
        }

        [Fact]
        public void TheProgressPageCountsTheStepsTheManagerReports()
        {
            FakeGroup broker = Group("Broker");
            ProgressPageViewModel progress = Start(InstallMode.Install).Pages.OfType<ProgressPageViewModel>().Single();
            IInstallationUI ui = progress;

            // Progress is steps done over the estimate, as a percentage: 10 of 40 gives 25.
            // Another 100 steps would be 110 of 40, which is capped at 100.
            ui.EstimatedTotalTime = 40;
            ui.RecordComponentStepsDone(10);
            Assert.Equal(25, progress.Progress);
            ui.RecordComponentStepsDone(100);
            Assert.Equal(100, progress.Progress);
            // Setting a new estimate restarts the count. Otherwise 110 of 80 would still be capped
            // at 100 rather than 0.
            ui.EstimatedTotalTime = 80;
            Assert.Equal(0, progress.Progress);
            // Finishing every action forces 100 whatever the count.
            ui.AllActionsFinished();
            Assert.Equal(100, progress.Progress);

            ui.CurrentComponentGroup = broker;
            Assert.Equal("Broker", progress.Status);
            ui.AllGroupActionsFinished();
            // A second finish for the same group does not list it twice.
            ui.AllGroupActionsFinished();
            Assert.Equal(new[] { "Broker" }, progress.FinishedGroups);

            Assert.False(progress.Failed);
            ui.ActionFailed();
            Assert.True(progress.Failed);

            Assert.False(ui.Canceled);
            // OnCancel returns false, yet it marks the UI as canceled, as the manager sees it
            // through IInstallationUI.
            Assert.False(progress.OnCancel());
            Assert.True(ui.Canceled);
        }

        [Fact]
        public void TheActionEndsOnTheFinishPageWithItsResult()
        {
            Prefs.PreselectedComponents.Add(Group("Broker"));
            // A real manager runs the action, and Dispose restores the previous one afterwards.
            InstallationEnvironment.Manager = new InstallationManager(ProductName.Server);
            MainWindowViewModel wizard = Start(InstallMode.Install);
            ProgressPageViewModel progress = wizard.Pages.OfType<ProgressPageViewModel>().Single();

            // Three Next steps go from groups to folder to summary to progress, which starts the
            // action.
            wizard.NextCommand.Execute(null);
            wizard.NextCommand.Execute(null);
            wizard.NextCommand.Execute(null);

            Stopwatch waited = Stopwatch.StartNew();
            // The action finishes off the test thread, so the test polls every 50 ms for up to a
            // minute until the finish page appears.
            while (!(wizard.CurrentPage is FinishPageViewModel) && waited.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(50);
            }
            FinishPageViewModel finish = Assert.IsType<FinishPageViewModel>(wizard.CurrentPage);
            // While the action runs, the progress page is the manager's UI.
            Assert.Same(progress, InstallationEnvironment.Manager.UI);
            Assert.Equal(InstallationEnvironment.DeploymentCode, finish.Result);
            Assert.Equal(FinishPageViewModel.MessageFor(finish.Result), finish.Message);
            Assert.False(wizard.BackCommand.CanExecute(null));
            // The wizard state stored with the preferences records the type name of each page
            // visited, in order.
            Assert.Equal(new[] { "ChooseGroupsPageViewModel", "InstallFolderPageViewModel", "SummaryPageViewModel", "ProgressPageViewModel", "FinishPageViewModel" },
                         WizardState.Of(Prefs).Pages);

            wizard.RequestClose();
            Assert.True(wizard.IsFinished);
            // Closing after the finish page is not a cancel.
            Assert.False(wizard.Canceled);
            wizard.Dispose();
            // Disposing the wizard detaches its page from the manager.
            Assert.Null(InstallationEnvironment.Manager.UI);
        }

        /// <summary>
        /// Gives fixed answers: install, reconfiguration and removal status all return the state
        /// passed in, and the list of excluded components is ignored. CommandLineName upper-cases
        /// the name, so "Broker" becomes "BROKER".
        /// </summary>
        private sealed class FakeGroup : IInstallableComponentGroup
        {
            private readonly bool canInstall;
            private readonly InstallState state;

            public FakeGroup(string name, bool canInstall, InstallState state)
            {
                Name = name;
                this.canInstall = canInstall;
                this.state = state;
            }

            public string Name { get; }
            public string CommandLineName => Name.ToUpperInvariant();
            public IList<IInstallableComponent> Components { get; } = new List<IInstallableComponent>();
            public int TotalPhysicalMemoryRequired { get; set; }
            public bool IgnoreOnUninstall => false;
            public bool DoNotForceUpgrade => false;
            public bool CanInstallOnThisMachine() => canInstall;
            public bool IsReconfigurable() => true;
            public InstallState InstallationStatus() => state;
            public InstallState InstallationStatus(bool checkForDependencies) => state;
            public InstallState RemovalStatus(List<IInstallableComponent> excludedList) => state;
            public void PrepareInstall() { }
            public void PostInstall() { }
            public void PerformPreOperationInitialization() { }
            public IList<string> CheckForEnvironmentIssues() => new List<string>();
        }
    }
}
