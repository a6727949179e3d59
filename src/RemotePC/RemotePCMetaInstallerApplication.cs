/*
 * Supplies the remote PC access ProductName and its one default component group to
 * ProductMetaInstallerApplication. The command line is parsed by the base SetupArgumentParser with
 * the common switches only.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.RemotePC.ComponentGroups;

namespace Obrotro.MetaInstaller.RemotePC
{
    /// <summary>
    /// The remote PC access product's setup program.
    /// </summary>
    public class RemotePCMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public RemotePCMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.RemotePC;

        /// <summary>
        /// The group is named by its assembly-qualified type name, in a new collection on each
        /// read.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(RemotePCComponentGroup).AssemblyQualifiedName,
        };
    }
}
