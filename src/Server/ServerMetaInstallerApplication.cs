/*
 * Supplies the server ProductName and six default component groups to
 * ProductMetaInstallerApplication. It parses the command line with ServerArgumentParser, which
 * adds IGNORE_SITE_TEST_FAILURE to the common switches.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.Server.ComponentGroups;

namespace Obrotro.MetaInstaller.Server
{
    /// <summary>
    /// The server product's setup program: the controller and its consoles, the licence server
    /// and StoreFront.
    /// </summary>
    public class ServerMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public ServerMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.Server;

        /// <summary>
        /// The groups are named by assembly-qualified type names rather than instances. A new
        /// collection is built each time the property is read.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(BrokerServicesComponentGroup).AssemblyQualifiedName,
            typeof(WebStudioComponentGroup).AssemblyQualifiedName,
            typeof(ManagementConsoleComponentGroup).AssemblyQualifiedName,
            typeof(DmcComponentGroup).AssemblyQualifiedName,
            typeof(LicenseServerComponentGroup).AssemblyQualifiedName,
            typeof(StoreFrontComponentGroup).AssemblyQualifiedName,
        };

        protected override SetupArgumentParser CreateArgumentParser(string[] args)
        {
            // AvailableInstallationGroups is passed just as the base parser would get it, so only
            // the handling of product switches differs.
            return new ServerArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
        }
    }
}
