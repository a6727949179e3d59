using System.Collections.ObjectModel;
using System.Threading;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.WizardFramework;
using Obrotro.MetaInstaller.WizardFramework.Pages;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// What every product's setup program shares: a product's program names its product and its
    /// component groups, and parses its own switches with a SetupArgumentParser of its own.
    /// </summary>
    public abstract class ProductMetaInstallerApplication : MetaInstallerApplication
    {
        protected ProductMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        /// <summary>
        /// Null: no components must be checked before the run goes on.
        /// </summary>
        protected override string CheckSpecifiedComponents => null;

        /// <summary>
        /// Shows the user interface in the language that Main chose for the resources.
        /// </summary>
        public override void SetLanguage()
        {
            Thread.CurrentThread.CurrentUICulture = Resources.Culture;
        }

        /// <summary>
        /// The code names no product that stops an installation.
        /// </summary>
        protected override Collection<ProductMsiInfo> CreateIncompatibleProductsList()
        {
            return new Collection<ProductMsiInfo>();
        }

        /// <summary>
        /// The wizard of the job InstallationEnvironment.InstallationMode names; the WPF
        /// application calls Initialize, which gives it its pages.
        /// </summary>
        public override MainWindowViewModel CreateWizardViewModel()
        {
            return new MainWindowViewModel();
        }

        /// <summary>
        /// Asks, in a window of one page, whether to add components (Install), remove them or
        /// reconfigure them; null when the user cancels, which quits.
        /// </summary>
        public override InstallMode? ShowArpPage()
        {
            ArpPageViewModel page = new ArpPageViewModel();
            using (MainWindowViewModel wizard = new MainWindowViewModel(page))
            {
                wizard.Initialize();
                MainWindow.ShowWizard(wizard);
                return wizard.IsFinished && !wizard.Canceled ? page.Mode : (InstallMode?)null;
            }
        }

        protected override void ParseArguments(string[] args)
        {
            CreateArgumentParser(args).Parse();
        }

        /// <summary>
        /// The parser for the product's command line, with the groups the program offers.
        /// </summary>
        protected virtual SetupArgumentParser CreateArgumentParser(string[] args)
        {
            return new SetupArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
        }
    }
}
