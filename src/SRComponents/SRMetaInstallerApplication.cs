/*
 * Supplies the session recording ProductName and three default component groups to
 * ProductMetaInstallerApplication. It swaps in SRArgumentParser, so the command line also takes
 * SQL_PASSWORD, which is stored DPAPI-protected in UserPrefs.
 */
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.SRComponents.ComponentGroups;

namespace Obrotro.MetaInstaller.SRComponents
{
    /// <summary>
    /// The session recording product's setup program: the agent, the player and the server.
    /// </summary>
    public class SRMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public SRMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.SR;

        /// <summary>
        /// Agent, player and server are offered as separate groups, each named by its
        /// assembly-qualified type name.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            typeof(SRAgentComponentGroup).AssemblyQualifiedName,
            typeof(SRPlayerComponentGroup).AssemblyQualifiedName,
            typeof(SRServerComponentGroup).AssemblyQualifiedName,
        };

        /// <summary>
        /// The parser gets the same available groups as the base parser would. Without this
        /// override, SQL_PASSWORD would fall to the base and be rejected as an unrecognised
        /// argument.
        /// </summary>
        protected override SetupArgumentParser CreateArgumentParser(string[] args)
        {
            return new SRArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
        }
    }
}
