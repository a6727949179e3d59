using System.Collections.Generic;

namespace Obrotro.MetaInstaller.WizardFramework.Pages
{
    /// <summary>
    /// The page shown when the product is installed already (ShowArpPage): add components, remove
    /// them, or reconfigure them. Next takes the choice, Cancel quits.
    /// </summary>
    public class ArpPageViewModel : WizardPageViewModel
    {
        private InstallMode mode = InstallMode.Install;

        /// <summary>
        /// The modes offered, with their text. InstallationManager.DoAction knows Install, Remove
        /// and Reconfigure, so adding components is an Install.
        /// </summary>
        public IList<KeyValuePair<InstallMode, string>> Choices { get; } = new List<KeyValuePair<InstallMode, string>>
        {
            new KeyValuePair<InstallMode, string>(InstallMode.Install, "Add components"),
            new KeyValuePair<InstallMode, string>(InstallMode.Remove, "Remove components"),
            new KeyValuePair<InstallMode, string>(InstallMode.Reconfigure, "Reconfigure components"),
        };

        public InstallMode Mode
        {
            get { return mode; }
            set { SetProperty(ref mode, value); }
        }
    }
}
