/*
 * Supplies the print server's ProductName and its one default component group to the setup flow in
 * ProductMetaInstallerApplication. No parser override is made, so the base SetupArgumentParser
 * reads the command line.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.PrintServer.ComponentGroups;

namespace Obrotro.MetaInstaller.PrintServer
{
    /// <summary>
    /// The print server product's setup program.
    /// </summary>
    public class PrintServerMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public PrintServerMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.PrintServer;

        /// <summary>
        /// A new collection is built on each read. It holds the group's assembly-qualified type
        /// name, not an instance.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(PrintServerComponentGroup).AssemblyQualifiedName,
        };
    }
}
