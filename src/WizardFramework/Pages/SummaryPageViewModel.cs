using System.Collections.Generic;
using System.Linq;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.UI;

namespace Obrotro.MetaInstaller.WizardFramework.Pages
{
    /// <summary>
    /// What the action will do: the mode, the chosen groups, and when installing the folder and
    /// the prerequisites that are not installed yet. Next starts the action; the prerequisites
    /// are recorded in the WizardState then.
    /// </summary>
    public class SummaryPageViewModel : WizardPageViewModel
    {
        public SummaryPageViewModel(InstallMode mode)
        {
            Mode = mode;
        }

        public InstallMode Mode { get; }

        public IList<string> Groups { get; private set; }

        public IList<string> Prerequisites { get; private set; }

        public string InstallDirectory { get; private set; }

        public override string NextText => "_" + Mode;

        public override void OnShown()
        {
            IList<IInstallableComponentGroup> groups = InstallationEnvironment.UserPrefs.PreselectedComponents;
            bool installing = Mode == InstallMode.Install;
            Groups = groups.Select(group => group.Name).ToList();
            Prerequisites = !installing ? new List<string>() : groups.SelectMany(group => group.Components)
                .SelectMany(component => component.AllDependencies.Concat(new[] { component }))
                .Where(component => component.IsPrerequisite && !component.AlreadyInstalled)
                .Select(component => component.Name).Distinct().ToList();
            InstallDirectory = installing ? InstallationEnvironment.UserPrefs.InstallDirectory : null;
            OnPropertyChanged(nameof(Groups));
            OnPropertyChanged(nameof(Prerequisites));
            OnPropertyChanged(nameof(InstallDirectory));
        }

        public override bool OnNext()
        {
            WizardState.Of(InstallationEnvironment.UserPrefs).Prerequisites.ClearAndAddRange(Prerequisites);
            return true;
        }
    }
}
