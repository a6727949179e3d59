/*
 * Supplies the self-service password reset ProductName and its one default component group to
 * ProductMetaInstallerApplication. The base SetupArgumentParser handles the command line.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.SSPRComponents.ComponentGroups;

namespace Obrotro.MetaInstaller.SSPRComponents
{
    /// <summary>
    /// The self-service password reset product's setup program.
    /// </summary>
    public class SSPRMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public SSPRMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.SSPR;

        /// <summary>
        /// A new collection on each read, holding the group's assembly-qualified type name.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(SSPRComponentGroup).AssemblyQualifiedName,
        };
    }
}
