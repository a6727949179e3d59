using System.Collections.ObjectModel;
using System.Threading;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.Server
{
    /// <summary>
    /// The server product's setup program: the controller and its consoles, the licence server
    /// and StoreFront.
    /// </summary>
    public class ServerMetaInstallerApplication : MetaInstallerApplication
    {
        public ServerMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.Server;

        /// <summary>
        /// Null: the server program has no components that must be checked before it goes on.
        /// </summary>
        protected override string CheckSpecifiedComponents => null;

        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(BrokerServicesComponentGroup).AssemblyQualifiedName,
            typeof(WebStudioComponentGroup).AssemblyQualifiedName,
            typeof(ManagementConsoleComponentGroup).AssemblyQualifiedName,
            typeof(DmcComponentGroup).AssemblyQualifiedName,
            typeof(LicenseServerComponentGroup).AssemblyQualifiedName,
            typeof(StoreFrontComponentGroup).AssemblyQualifiedName,
        };

        /// <summary>
        /// Shows the user interface in the language that Main chose for the resources.
        /// </summary>
        public override void SetLanguage()
        {
            Thread.CurrentThread.CurrentUICulture = Resources.Culture;
        }

        /// <summary>
        /// The code names no product that stops a server installation.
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
            new ServerArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups).Parse();
        }
    }
}
