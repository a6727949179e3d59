using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.Vda.ComponentGroups;

namespace Obrotro.MetaInstaller.Vda
{
    /// <summary>
    /// The VDA product's setup program: the VDA group (for a multi-session server OS, or for a
    /// workstation) and the plug-ins.
    /// </summary>
    public class VdaMetaInstallerApplication : ProductMetaInstallerApplication
    {
        public VdaMetaInstallerApplication(string[] args)
            : base(args)
        {
        }

        protected override ProductName RegKeyProductName => ProductName.Vda;

        /// <summary>
        /// Both VDA groups are named VDA on the command line, so only the one for this machine's
        /// kind of OS is offered.
        /// </summary>
        protected override Collection<string> DefaultInstallationComponentGroups => new Collection<string>
        {
            (CoreUtilities.IsVdaServerOS ? typeof(RdsComponentGroup) : typeof(XdsComponentGroup)).AssemblyQualifiedName,
            typeof(PluginComponentGroup).AssemblyQualifiedName,
        };

        protected override SetupArgumentParser CreateArgumentParser(string[] args)
        {
            return new VdaArgumentParser(args, InstallationEnvironment.AvailableInstallationGroups);
        }
    }
}
