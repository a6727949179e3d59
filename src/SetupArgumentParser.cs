using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// A setup program's command line: the common switches, the product's component groups, and
    /// the product's own switches, which a subclass handles in ParseProductArgument and adds to
    /// the help with AddSwitchHelp.
    /// </summary>
    public class SetupArgumentParser : ArgumentParser
    {
        /// <summary>
        /// Each switch with its value, if it takes one, and what it does, in the order the help
        /// lists them.
        /// </summary>
        private readonly List<string[]> switches = new List<string[]>
        {
            new[] { "/COMPONENTS", "component[,component,...]", "Installs, or with /REMOVE removes, the named components." },
            new[] { "/QUIET", "", "Runs without a user interface." },
            new[] { "/PASSIVE", "", "Same as /QUIET." },
            new[] { "/REMOVE", "", "Removes the components named by /COMPONENTS." },
            new[] { "/REMOVEALL", "", "Removes every installed component." },
            new[] { "/REMOVEALLWITHCWA", "", "Removes every installed component, the plug-ins included." },
            new[] { "/INSTALLDIR", "directory", "Installs the components into this folder." },
            new[] { "/EXCLUDE", "component[,component,...]", "Leaves out the named components." },
            new[] { "/NOPREREQS", "", "Does not install the prerequisites." },
            new[] { "/ONLYPREREQS", "", "Installs only the prerequisites." },
            new[] { "/ALTERNATEPATH", "file", "Reads other media locations for components from this XML file." },
            new[] { "/LOGPATH", "directory", "Writes the logs into this folder." },
            new[] { "/VERBOSELOG", "", "Writes detailed logs." },
            new[] { "/TEMPDIR", "directory", "Uses this folder for temporary files." },
            new[] { "/POSTINSTALLTASK", "task", "Runs this task after the installation." },
            new[] { "/NOREBOOT", "", "Does not restart the machine; a restart that is due is left to you." },
            new[] { "/NORESUME", "", "Does not go on by itself after a restart." },
            new[] { "/NOSPLASHSCREEN", "", "Shows no splash screen." },
            new[] { "/DISABLEOSCHECK", "", "Does not stop on an operating system that is not recognised." },
            new[] { "/IGNORE_HW_CHECK_FAILURE", "", "Goes on when the hardware check fails." },
            new[] { "/SENDEXPERIENCEMETRICS", "", "Sends usage data." },
            new[] { "/DISABLEEXPERIENCEMETRICS", "", "Sends no usage data." },
            new[] { "/XENAPP", "", "Sets up the application-delivery edition." },
            new[] { "/XENDESKTOP", "", "Sets up the desktop-delivery edition." },
            new[] { "/XENDESKTOPCLOUD", "", "Sets up the cloud edition." },
            new[] { "/HELP, /?, /H", "", "Shows this help." },
        };

        public SetupArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
            : base(args, availableGroups)
        {
        }

        /// <summary>
        /// Parses the whole command line, handing the product's own switches to
        /// ParseProductArgument.
        /// </summary>
        public void Parse()
        {
            Parse(ParseProductArgument);
        }

        /// <summary>
        /// Handles a switch that ArgumentParser does not know; the product's own switches are
        /// handled by an override, and any other switch is rejected.
        /// </summary>
        protected virtual void ParseProductArgument(string arg)
        {
            throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture,
                Resources.CmdLineUnrecognisedArgument, arg), "CmdLineUnknownArgument");
        }

        /// <summary>
        /// Adds a product's own switch to the help, before the help switches.
        /// </summary>
        protected void AddSwitchHelp(string name, string value, string description)
        {
            switches.Insert(switches.Count - 1, new[] { name, value, description });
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
            foreach (string[] switchHelp in switches)
            {
                rtf.Append(@"\b ").Append(Escape(switchHelp[0])).Append(@"\b0 ");
                if (switchHelp[1].Length > 0)
                {
                    rtf.Append(' ').Append(Escape(switchHelp[1]));
                }
                rtf.Append(@"\par\tab ").Append(Escape(switchHelp[2])).Append(@"\par ");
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
