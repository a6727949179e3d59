/*
 * Points the shared product setup program at the connector product: it supplies the registry
 * product name and the default component group.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.ConnectorComponents.ComponentGroups;

namespace Obrotro.MetaInstaller.ConnectorComponents
{
    /// <summary>
    /// The connector service product's setup program.
    /// </summary>
    public class ConnectorMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public ConnectorMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.Connector;

        /// <summary>
        /// The group is named by its assembly-qualified type name, and each read builds a new
        /// collection, so a caller's changes never reach a later read.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(ConnectorComponentGroup).AssemblyQualifiedName,
        };
    }
}
