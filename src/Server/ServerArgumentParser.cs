/*
 * Extends SetupArgumentParser with IGNORE_SITE_TEST_FAILURE. The constructor registers the switch
 * and lists it in the help ahead of the help switches. ParseProductArgument turns the switch into
 * UserPrefs.IgnoreSiteTestFailure.
 */
using System.Collections.Generic;

namespace Obrotro.MetaInstaller.Server
{
    /// <summary>
    /// The server setup program's command line, with the server's own switch,
    /// IGNORE_SITE_TEST_FAILURE.
    /// </summary>
    public class ServerArgumentParser : SetupArgumentParser
    {
        private const string IgnoreSiteTestFailure = "IGNORE_SITE_TEST_FAILURE";

        public ServerArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
            : base(args, availableGroups)
        {
            OptionThrows.Add(IgnoreSiteTestFailure, false);
            AddSwitchHelp("/" + IgnoreSiteTestFailure, "", "Goes on with an upgrade when site tests fail.");
        }

        protected override void ParseProductArgument(string arg)
        {
            if (arg == IgnoreSiteTestFailure)
            {
                // The switch takes no value, so seeing it is enough to set the flag.
                InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure = true;
            }
            else
            {
                // Any other unknown switch goes to the base, which throws MetaInstallerException
                // with the id CmdLineUnknownArgument.
                base.ParseProductArgument(arg);
            }
        }
    }
}
