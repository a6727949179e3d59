using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server
{
    /// <summary>
    /// The server setup program's command line: the common switches, the server's component
    /// groups, and the server's own switch, IGNORE_SITE_TEST_FAILURE.
    /// </summary>
    public class ServerArgumentParser : ArgumentParser
    {
        private const string IgnoreSiteTestFailure = "IGNORE_SITE_TEST_FAILURE";

        /// <summary>
        /// Each switch with its value, if it takes one, and what it does, in the order the help
        /// lists them.
        /// </summary>
        private static readonly string[,] Switches =
        {
            { "/COMPONENTS", "component[,component,...]", "Installs, or with /REMOVE removes, the named components." },
            { "/QUIET", "", "Runs without a user interface." },
            { "/PASSIVE", "", "Same as /QUIET." },
            { "/REMOVE", "", "Removes the components named by /COMPONENTS." },
            { "/REMOVEALL", "", "Removes every installed component." },
            { "/REMOVEALLWITHCWA", "", "Removes every installed component, the plug-ins included." },
            { "/INSTALLDIR", "directory", "Installs the components into this folder." },
            { "/EXCLUDE", "component[,component,...]", "Leaves out the named components." },
            { "/NOPREREQS", "", "Does not install the prerequisites." },
            { "/ONLYPREREQS", "", "Installs only the prerequisites." },
            { "/ALTERNATEPATH", "file", "Reads other media locations for components from this XML file." },
            { "/LOGPATH", "directory", "Writes the logs into this folder." },
            { "/VERBOSELOG", "", "Writes detailed logs." },
            { "/TEMPDIR", "directory", "Uses this folder for temporary files." },
            { "/POSTINSTALLTASK", "task", "Runs this task after the installation." },
            { "/NOREBOOT", "", "Does not restart the machine; a restart that is due is left to you." },
            { "/NORESUME", "", "Does not go on by itself after a restart." },
            { "/NOSPLASHSCREEN", "", "Shows no splash screen." },
            { "/DISABLEOSCHECK", "", "Does not stop on an operating system that is not recognised." },
            { "/IGNORE_HW_CHECK_FAILURE", "", "Goes on when the hardware check fails." },
            { "/SENDEXPERIENCEMETRICS", "", "Sends usage data." },
            { "/DISABLEEXPERIENCEMETRICS", "", "Sends no usage data." },
            { "/XENAPP", "", "Sets up the application-delivery edition." },
            { "/XENDESKTOP", "", "Sets up the desktop-delivery edition." },
            { "/XENDESKTOPCLOUD", "", "Sets up the cloud edition." },
            { "/" + IgnoreSiteTestFailure, "", "Goes on with an upgrade when site tests fail." },
            { "/HELP, /?, /H", "", "Shows this help." },
        };

        public ServerArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
            : base(args, availableGroups)
        {
            OptionThrows.Add(IgnoreSiteTestFailure, false);
        }

        /// <summary>
        /// Parses the whole command line, handing the server's own switches to ParseServerArgument.
        /// </summary>
        public void Parse()
        {
            Parse(ParseServerArgument);
        }

        private static void ParseServerArgument(string arg)
        {
            switch (arg)
            {
                case IgnoreSiteTestFailure:
                    InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure = true;
                    break;
                default:
                    throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture,
                        Resources.CmdLineUnrecognisedArgument, arg), "CmdLineUnknownArgument");
            }
        }

        /// <summary>
        /// The help as RTF: the prefix (an error, when there is one), the usage, each switch with
        /// what it does, and the component names that /COMPONENTS takes.
        /// </summary>
        protected override string GetCommandLineHelp(string prefix, string groups)
        {
            StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Segoe UI;}}\fs18 ");
            if (!string.IsNullOrEmpty(prefix))
            {
                rtf.Append(Escape(prefix)).Append(@"\par ");
            }
            rtf.Append(@"\b Usage:\b0  setup [switches]\par\par ");
            for (int i = 0; i < Switches.GetLength(0); i++)
            {
                rtf.Append(@"\b ").Append(Escape(Switches[i, 0])).Append(@"\b0 ");
                if (Switches[i, 1].Length > 0)
                {
                    rtf.Append(' ').Append(Escape(Switches[i, 1]));
                }
                rtf.Append(@"\par\tab ").Append(Escape(Switches[i, 2])).Append(@"\par ");
            }
            rtf.Append(@"\par\b Components:\b0  ").Append(Escape(groups.Replace(",", ", "))).Append(@"\par }");
            return rtf.ToString();
        }

        private static string Escape(string text)
        {
            StringBuilder escaped = new StringBuilder();
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                {
                    escaped.Append('\\').Append(c);
                }
                else if (c == '\n')
                {
                    escaped.Append(@"\par ");
                }
                else if (c > 127)
                {
                    escaped.Append(@"\u").Append(((int)c).ToString(CultureInfo.InvariantCulture)).Append('?');
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }
    }
}
