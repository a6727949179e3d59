// Stand-ins for the programs that the installation media and the stand-in's packages carry:
//  - "tool": a program a package installed (File=PATH|tool), such as a component's configuration
//    tool: it records how it was run (the state's tools.log) and exits with the package's
//    ToolExit;
//  - "bundle": a prerequisite installer of the media (vc_redist.x64.exe, the .NET Framework
//    installer, SQL Server Express's setup.exe, ...), a script whose "# Package=" lines name the
//    stand-in packages it installs through Windows Installer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Obrotro.WindowsStandIn
{
    internal static class Installers
    {
        /// <summary>winhost tool PRODUCTCODE TOOLPATH ARGS...</summary>
        public static int Tool(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: winhost tool PRODUCTCODE TOOLPATH [ARGUMENTS...]");
                return 87;
            }

            string productCode = args[0];
            string tool = args[1];
            string arguments = string.Join(" ", args.Skip(2).Select(State.QuoteIfNeeded));
            State.AppendLine("tools.log", string.Join("|", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                productCode, tool, arguments));
            var record = Msiexec.ReadProduct(productCode);
            int exitCode = 0;
            if (record != null)
            {
                int.TryParse(record.Get("ToolExit") ?? "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out exitCode);
            }

            return exitCode;
        }

        /// <summary>
        /// winhost bundle INSTALLERPATH ARGS...: installs, in order, the packages that the
        /// installer's "# Package=NAME" lines name (relative to its folder), logging into the
        /// file of "/log PATH" (or "/log:PATH", "/l PATH") when given. "# FailWith=CODE" makes
        /// the installer fail with that code without installing anything. Returns 0, 3010 when a
        /// package asked for a restart, or the first failure.
        /// </summary>
        public static int Bundle(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: winhost bundle INSTALLERPATH [ARGUMENTS...]");
                return 87;
            }

            string installer = Path.GetFullPath(args[0]);
            string folder = Path.GetDirectoryName(installer);
            var header = File.ReadAllLines(installer)
                .Where(l => l.StartsWith("# ", StringComparison.Ordinal) && l.Contains("="))
                .Select(l => l.Substring(2))
                .Select(l => new KeyValuePair<string, string>(l.Substring(0, l.IndexOf('=')).Trim(), l.Substring(l.IndexOf('=') + 1).Trim()))
                .ToList();

            string log = null;
            for (int i = 1; i < args.Length; i++)
            {
                string a = args[i];
                if ((a.Equals("/log", StringComparison.OrdinalIgnoreCase) || a.Equals("/l", StringComparison.OrdinalIgnoreCase) ||
                     a.Equals("-log", StringComparison.OrdinalIgnoreCase)) && i + 1 < args.Length)
                {
                    log = args[++i].Trim('"');
                }
                else if (a.StartsWith("/log:", StringComparison.OrdinalIgnoreCase))
                {
                    log = a.Substring(5).Trim('"');
                }
            }

            int failWith;
            if (int.TryParse(header.Get("FailWith") ?? "", out failWith) && failWith != 0)
            {
                Console.Error.WriteLine("{0}: installation failed with {1}.", Path.GetFileName(installer), failWith);
                if (log != null)
                {
                    string hostLog = State.HostPath(log);
                    Directory.CreateDirectory(Path.GetDirectoryName(hostLog));
                    File.AppendAllText(hostLog, string.Format(CultureInfo.InvariantCulture, "[{0}] {1}: failed with {2} (the stand-in installer was told to fail: FailWith).\n",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Path.GetFileName(installer), failWith));
                }

                return failWith;
            }

            int result = 0;
            foreach (string package in header.All("Package"))
            {
                var msiArgs = new List<string> { "/i", Path.Combine(folder, package), "/quiet", "/norestart" };
                if (log != null)
                {
                    msiArgs.Add("/l*v+");
                    msiArgs.Add(log);
                }

                int rc = Msiexec.Run(msiArgs.ToArray());
                if (rc == 3010 || rc == 1641)
                {
                    result = 3010;
                }
                else if (rc != 0)
                {
                    return rc;
                }
            }

            int exitCode;
            if (int.TryParse(header.Get("ExitCode") ?? "0", out exitCode) && exitCode != 0 && result == 0)
            {
                result = exitCode;
            }

            return result;
        }
    }
}
