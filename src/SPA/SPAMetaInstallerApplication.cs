/*
 * Supplies the secure private access ProductName and its single default component group to
 * ProductMetaInstallerApplication. The base SetupArgumentParser reads its command line.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.SPA.ComponentGroups;

namespace Obrotro.MetaInstaller.SPA
{
    /// <summary>
    /// The secure private access product's setup program.
    /// </summary>
    public class SPAMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public SPAMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.SPA;

        /// <summary>
        /// Only the broker group is offered by default. It is named by its assembly-qualified type
        /// name.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(SPABrokerComponentGroup).AssemblyQualifiedName,
        };
    }
}
