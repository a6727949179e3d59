using System.Collections.ObjectModel;
using System.Linq;
using Obrotro.Console.Common;
using Obrotro.MetaInstaller.UI.Common.ViewModels;

namespace Obrotro.MetaInstaller.WizardFramework.Pages
{
    /// <summary>
    /// The choice of the component groups to act on, among InstallationEnvironment's available
    /// groups, preselected from UserPreferences.PreselectedComponents. Installing, only the groups
    /// that can install on this machine may be chosen; removing or reconfiguring, only the
    /// installed ones. Next stores the choice back in PreselectedComponents, which the action uses.
    /// </summary>
    public class ChooseGroupsPageViewModel : WizardPageViewModel
    {
        public ChooseGroupsPageViewModel(InstallMode mode)
        {
            foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
            {
                bool available = mode == InstallMode.Install
                    ? group.CanInstallOnThisMachine()
                    : group.InstallationStatus() != InstallState.NotInstalled;
                GroupChoice choice = new GroupChoice(group, available,
                    available && InstallationEnvironment.UserPrefs.PreselectedComponents.Contains(group));
                choice.PropertyChanged += (sender, e) => UpdateButtons();
                Groups.Add(choice);
            }
        }

        public ObservableCollection<GroupChoice> Groups { get; } = new ObservableCollection<GroupChoice>();

        public override bool CanGoNext => Groups.Any(choice => choice.IsSelected);

        public override bool OnNext()
        {
            InstallationEnvironment.UserPrefs.PreselectedComponents.ClearAndAddRange(
                Groups.Where(choice => choice.IsSelected).Select(choice => choice.Group));
            return true;
        }
    }

    /// <summary>
    /// A group on the choice page: a group that is not available cannot be selected.
    /// </summary>
    public class GroupChoice : BaseViewModel
    {
        private bool isSelected;

        public GroupChoice(IInstallableComponentGroup group, bool isAvailable, bool isSelected)
        {
            Group = group;
            IsAvailable = isAvailable;
            this.isSelected = isSelected;
        }

        public IInstallableComponentGroup Group { get; }

        public string Name => Group.Name;

        public bool IsAvailable { get; }

        public bool IsSelected
        {
            get { return isSelected; }
            set { SetProperty(ref isSelected, value && IsAvailable); }
        }
    }
}
