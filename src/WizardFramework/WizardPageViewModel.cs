using Obrotro.MetaInstaller.UI.Common.ViewModels;

namespace Obrotro.MetaInstaller.WizardFramework
{
    /// <summary>
    /// A page of the wizard. The page says when Back, Next and Cancel apply, and what happens when
    /// it is shown and left; PageDictionary.xaml gives each page its look.
    /// </summary>
    public abstract class WizardPageViewModel : BaseViewModel
    {
        /// <summary>
        /// The wizard showing the page; set when the page is shown.
        /// </summary>
        public MainWindowViewModel Wizard { get; internal set; }

        public virtual bool CanGoBack => true;

        public virtual bool CanGoNext => true;

        public virtual bool CanCancel => true;

        /// <summary>
        /// The text of the Next button.
        /// </summary>
        public virtual string NextText => "_Next";

        /// <summary>
        /// Called each time the page becomes the current page.
        /// </summary>
        public virtual void OnShown()
        {
        }

        /// <summary>
        /// Called on Next, before the wizard moves on: the page stores its choices; false stays.
        /// </summary>
        public virtual bool OnNext()
        {
            return true;
        }

        /// <summary>
        /// Called on Cancel: true closes the wizard, false stays on the page.
        /// </summary>
        public virtual bool OnCancel()
        {
            return true;
        }

        /// <summary>
        /// Tells the buttons that CanGoBack, CanGoNext or CanCancel may have changed.
        /// </summary>
        protected void UpdateButtons()
        {
            Wizard?.UpdateButtons();
        }
    }
}
