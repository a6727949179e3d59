using System.Collections.ObjectModel;
using System.Threading;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.WizardFramework;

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

        public override MainWindowViewModel CreateWizardViewModel()
        {
            return new MainWindowViewModel();
        }

        public override InstallMode? ShowArpPage()
        {
            return null;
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
