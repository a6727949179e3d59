/*
 * Supplies the user credential service ProductName and its one default component group to
 * ProductMetaInstallerApplication. Its command line is parsed by the base SetupArgumentParser with
 * the common switches.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.UserCredentialComponents.ComponentGroups;

namespace Obrotro.MetaInstaller.UserCredential
{
    /// <summary>
    /// The user credential service product's setup program.
    /// </summary>
    public class UserCredentialMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public UserCredentialMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.UserCredential;

        /// <summary>
        /// A fresh collection on each read, with the group's assembly-qualified type name as its
        /// only item.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(UserCredentialComponentGroup).AssemblyQualifiedName,
        };
    }
}
