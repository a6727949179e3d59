// Stand-ins for the command processor cmd.exe (/c COMMAND LINE) and for powershell.exe.
//
// cmd.exe runs what the setup program sends it: commands joined by &, && and ||, with
// redirections (> nul, >> file, 2>&1) and %VARIABLES%; the internal commands echo, rd/rmdir,
// del/erase, md/mkdir, copy, move, type, set, cd, exit, timeout, and ping (only as the
// command-line pause it is used for: "ping -n N localhost" waits N-1 seconds and sends
// nothing); any other command is a program found on PATH (net, sc, msiexec ... of this Windows).
//
// powershell.exe: this Windows has no PowerShell engine. It answers as PowerShell does on a
// host where the script or module named is missing, or, for anything else, says that it cannot
// run PowerShell; either way it runs nothing and exits with 1.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrotro.WindowsStandIn
{
    /// <summary>
    /// Runs a cmd.exe /c line as commands joined by &amp;, &amp;&amp; and ||. Each command's
    /// variables and redirections are expanded as it runs, then it is carried out as an internal
    /// command or as a program found on PATH. PowerShell only reports that nothing can run and
    /// returns 1.
    /// </summary>
    internal static class Cmd
    {
        public static int Run(string[] args)
        {
            int i = 0;
            bool haveCommand = false;
            while (i < args.Length && args[i].StartsWith("/", StringComparison.Ordinal))
            {
                string s = args[i].ToLowerInvariant();
                i++;
                if (s == "/c" || s == "/k")
                {
                    haveCommand = true;
                    break;
                }
            }

            // Without /c or /k, cmd.exe opens an interactive prompt; here a banner is printed and
            // 0 is returned.
            if (!haveCommand)
            {
                Console.WriteLine("Microsoft Windows [Version {0}.{1}.{2}] (stand-in: only cmd.exe /c COMMAND runs here)",
                    State.Release.Major, State.Release.Minor, State.Release.Build);
                return 0;
            }

            string line = string.Join(" ", args.Skip(i).Select(a => a.IndexOfAny(new[] { ' ', '\t' }) >= 0 && !a.StartsWith("\"", StringComparison.Ordinal) ? "\"" + a + "\"" : a));
            if (line.Length >= 2 && line.StartsWith("\"", StringComparison.Ordinal) && line.EndsWith("\"", StringComparison.Ordinal) && line.Count(c => c == '"') == 2 && line.Contains(" "))
            {
                // cmd /c "whole command line"
                line = line.Substring(1, line.Length - 2);
            }

            return RunLine(line);
        }

        /// <summary>Runs a command line of commands joined by &amp;, &amp;&amp; and ||.</summary>
        private static int RunLine(string line)
        {
            int last = 0;
            string join = "&";
            foreach (var part in SplitCommands(line))
            {
                bool run = join == "&" || (join == "&&" && last == 0) || (join == "||" && last != 0);
                if (run && part.Key.Trim().Length > 0)
                {
                    // Variables are expanded as each command runs, so "set X=1 & echo %X%" prints
                    // 1 here; cmd.exe expands the whole line once before running it.
                    last = RunCommand(ExpandVariables(part.Key.Trim()));
                }

                join = part.Value;
            }

            return last;
        }

        /// <summary>The commands of a line with the operator after each ("" after the last).</summary>
        private static List<KeyValuePair<string, string>> SplitCommands(string line)
        {
            var parts = new List<KeyValuePair<string, string>>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    quoted = !quoted;
                }

                // A single | (a pipe) and grouping with parentheses are not handled here; they
                // stay part of the command text.
                if (!quoted && (c == '&' || (c == '|' && i + 1 < line.Length && line[i + 1] == '|')))
                {
                    // "2>&1" is a redirection, not a command separator.
                    if (c == '&' && i > 0 && line[i - 1] == '>')
                    {
                        current.Append(c);
                        continue;
                    }

                    string op = c == '&' && i + 1 < line.Length && line[i + 1] == '&' ? "&&" : c == '|' ? "||" : "&";
                    parts.Add(new KeyValuePair<string, string>(current.ToString(), op));
                    current.Clear();
                    i += op.Length - 1;
                    continue;
                }

                current.Append(c);
            }

            parts.Add(new KeyValuePair<string, string>(current.ToString(), ""));
            return parts;
        }

        private static string ExpandVariables(string text)
        {
            return Regex.Replace(text, @"%([^%\s]+)%", m =>
            {
                string name = m.Groups[1].Value;
                if (name.Equals("ERRORLEVEL", StringComparison.OrdinalIgnoreCase))
                {
                    // %ERRORLEVEL% is always 0 here, not the exit code of the previous command as
                    // in cmd.exe.
                    return "0";
                }

                return Environment.GetEnvironmentVariable(name) ?? m.Value;
            });
        }

        /// <summary>Words of a command, quotes removed.</summary>
        private static List<string> Words(string text)
        {
            var words = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in text)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                    continue;
                }

                if (!quoted && (c == ' ' || c == '\t'))
                {
                    if (any)
                    {
                        words.Add(current.ToString());
                        current.Clear();
                        any = false;
                    }

                    continue;
                }

                current.Append(c);
                any = true;
            }

            if (any)
            {
                words.Add(current.ToString());
            }

            return words;
        }

        private static int RunCommand(string command)
        {
            // Redirections: "> file", ">> file", "1> file", "2> file", "2>&1", ">nul".
            TextWriter stdout = Console.Out, stderr = Console.Error;
            var owned = new List<TextWriter>();
            string rest = Regex.Replace(command, @"(?<fd>[12]?)(?<op>>>?)\s*(?<target>&[12]|""[^""]*""|[^\s&|]+)", m =>
            {
                string target = m.Groups["target"].Value.Trim('"');
                TextWriter writer;
                if (target == "&1")
                {
                    writer = stdout;
                }
                else if (target == "&2")
                {
                    writer = stderr;
                }
                else if (target.Equals("nul", StringComparison.OrdinalIgnoreCase))
                {
                    writer = TextWriter.Null;
                }
                else
                {
                    writer = new StreamWriter(State.HostPath(target), m.Groups["op"].Value == ">>");
                    owned.Add(writer);
                }

                if (m.Groups["fd"].Value == "2")
                {
                    stderr = writer;
                }
                else
                {
                    stdout = writer;
                }

                return " ";
            });

            try
            {
                List<string> words = Words(rest);
                if (words.Count == 0)
                {
                    return 0;
                }

                return Execute(words[0], words.Skip(1).ToList(), rest, stdout, stderr);
            }
            finally
            {
                foreach (TextWriter w in owned)
                {
                    w.Dispose();
                }
            }
        }

        private static int Execute(string name, List<string> args, string text, TextWriter stdout, TextWriter stderr)
        {
            // A switch is "/" and a word ("/s", "/q"); a path of this host ("/usr/share/...", which
            // the program's own paths are under Mono) is an operand.
            Func<string, bool> isSwitch = a => a.StartsWith("/", StringComparison.Ordinal) && a.IndexOfAny(new[] { '/', '\\' }, 1) < 0;
            List<string> switches = args.Where(isSwitch).Select(a => a.ToLowerInvariant()).ToList();
            List<string> operands = args.Where(a => !isSwitch(a)).ToList();
            switch (name.ToLowerInvariant())
            {
                case "echo":
                case "echo.":
                    // A bare "echo" prints an empty line here, where cmd.exe prints the echo state
                    // ("ECHO is on.").
                    stdout.WriteLine(text.Trim().Length > 4 ? text.Trim().Substring(5) : "");
                    return 0;

                case "rd":
                case "rmdir":
                {
                    int rc = 0;
                    foreach (string operand in operands)
                    {
                        string path = State.HostPath(operand);
                        if (!Directory.Exists(path))
                        {
                            stderr.WriteLine("The system cannot find the file specified.");
                            rc = 2;
                            continue;
                        }

                        try
                        {
                            // Never prompts, whereas cmd.exe asks for confirmation on rd /s unless
                            // /q is given.
                            Directory.Delete(path, switches.Contains("/s"));
                        }
                        catch (IOException)
                        {
                            stderr.WriteLine("The directory is not empty.");
                            rc = 145;
                        }
                    }

                    return rc;
                }

                case "del":
                case "erase":
                {
                    // Wildcards such as *.tmp are not expanded, and a directory operand is emptied
                    // without the confirmation cmd.exe asks for unless /q is given.
                    foreach (string operand in operands)
                    {
                        string path = State.HostPath(operand);
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        else if (Directory.Exists(path))
                        {
                            foreach (string file in Directory.GetFiles(path, "*", switches.Contains("/s") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                            {
                                File.Delete(file);
                            }
                        }
                        else
                        {
                            stderr.WriteLine("Could Not Find {0}", operand);
                        }
                    }

                    return 0;
                }

                case "md":
                case "mkdir":
                    foreach (string operand in operands)
                    {
                        // An existing directory is not an error here; cmd.exe reports that it
                        // already exists and fails.
                        Directory.CreateDirectory(State.HostPath(operand));
                    }

                    return 0;

                case "copy":
                case "move":
                {
                    if (operands.Count < 2)
                    {
                        stderr.WriteLine("The syntax of the command is incorrect.");
                        return 1;
                    }

                    string source = State.HostPath(operands[0]);
                    string target = State.HostPath(operands[1]);
                    if (Directory.Exists(target))
                    {
                        target = Path.Combine(target, Path.GetFileName(source));
                    }

                    if (name.Equals("move", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only files are handled, from the first operand to the second; wildcards,
                        // "+" concatenation and moving directories, which cmd.exe supports, are
                        // not.
                        File.Move(source, target);
                    }
                    else
                    {
                        File.Copy(source, target, true);
                    }

                    stdout.WriteLine("        1 file(s) {0}.", name.Equals("move", StringComparison.OrdinalIgnoreCase) ? "moved" : "copied");
                    return 0;
                }

                case "type":
                    foreach (string operand in operands)
                    {
                        stdout.Write(File.ReadAllText(State.HostPath(operand)));
                    }

                    return 0;

                case "set":
                {
                    // "set" with no "=" lists nothing here, and set /a or /p are taken as plain
                    // assignments.
                    string assignment = text.Trim().Substring(3).Trim();
                    int eq = assignment.IndexOf('=');
                    if (eq > 0)
                    {
                        Environment.SetEnvironmentVariable(assignment.Substring(0, eq), assignment.Substring(eq + 1));
                    }

                    return 0;
                }

                case "cd":
                case "chdir":
                    if (operands.Count > 0)
                    {
                        Directory.SetCurrentDirectory(State.HostPath(operands[0]));
                    }

                    return 0;

                case "exit":
                {
                    int code;
                    // Only this command ends; the commands after it on the line still run, where
                    // cmd.exe stops at exit.
                    return operands.Count > 0 && int.TryParse(operands[0], out code) ? code : 0;
                }

                case "timeout":
                {
                    int index = args.FindIndex(a => a.Equals("/t", StringComparison.OrdinalIgnoreCase));
                    int seconds;
                    if (index >= 0 && index + 1 < args.Count && int.TryParse(args[index + 1], out seconds) && seconds > 0)
                    {
                        Thread.Sleep(seconds * 1000);
                    }

                    return 0;
                }

                case "ping":
                {
                    // Used on Windows as a pause: -n N sends N echo requests a second apart.
                    int count = 4, index = args.FindIndex(a => a.Equals("-n", StringComparison.OrdinalIgnoreCase) || a.Equals("/n", StringComparison.OrdinalIgnoreCase));
                    if (index >= 0 && index + 1 < args.Count)
                    {
                        int.TryParse(args[index + 1], out count);
                    }

                    string host = operands.LastOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal)) ?? "localhost";
                    stdout.WriteLine();
                    stdout.WriteLine("Pinging {0} with 32 bytes of data:", host);
                    for (int n = 0; n < count; n++)
                    {
                        if (n > 0)
                        {
                            Thread.Sleep(1000);
                        }

                        stdout.WriteLine("Reply from {0}: time<1ms", host);
                    }

                    return 0;
                }

                default:
                    return RunProgram(name, args, stdout, stderr);
            }
        }

        private static int RunProgram(string name, List<string> args, TextWriter stdout, TextWriter stderr)
        {
            string program = Resolve(name);
            if (program == null)
            {
                stderr.WriteLine("'{0}' is not recognized as an internal or external command,", name);
                stderr.WriteLine("operable program or batch file.");
                return 9009;
            }

            var startInfo = new ProcessStartInfo(program, string.Join(" ", args.Select(a => a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t' }) >= 0 ? "\"" + a + "\"" : a)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = stdout != Console.Out,
                RedirectStandardError = stderr != Console.Error,
            };
            using (Process process = Process.Start(startInfo))
            {
                if (startInfo.RedirectStandardOutput)
                {
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (stdout) { stdout.WriteLine(e.Data); } } };
                    process.BeginOutputReadLine();
                }

                if (startInfo.RedirectStandardError)
                {
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) { lock (stderr) { stderr.WriteLine(e.Data); } } };
                    process.BeginErrorReadLine();
                }

                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>A program name as cmd.exe finds it: a path, or a name (with or without .exe) on PATH.</summary>
        private static string Resolve(string name)
        {
            // Unlike cmd.exe, the current directory is not searched first. Only the name with or
            // without .exe is tried, not PATHEXT extensions such as .bat or .cmd.
            if (name.Contains("\\") || name.Contains("/"))
            {
                string path = State.HostPath(name);
                return File.Exists(path) ? path : null;
            }

            string bare = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
            {
                foreach (string candidate in new[] { name, bare, bare + ".exe" })
                {
                    string path = Path.Combine(dir, candidate);
                    if (dir.Length > 0 && File.Exists(path))
                    {
                        return path;
                    }
                }
            }

            return null;
        }

        /// <summary>powershell.exe [-NoProfile ...] [-File SCRIPT ARGS | -Command TEXT | TEXT]</summary>
        public static int PowerShell(string[] args)
        {
            int i = 0;
            string file = null;
            var command = new List<string>();
            for (; i < args.Length; i++)
            {
                string a = args[i];
                string option = a.StartsWith("-", StringComparison.Ordinal) ? a.Substring(1).ToLowerInvariant() : null;
                if (option == "file" && i + 1 < args.Length)
                {
                    file = args[i + 1];
                    break;
                }

                if (option == "command" || option == "c")
                {
                    command.AddRange(args.Skip(i + 1));
                    break;
                }

                if (option == "executionpolicy" || option == "windowstyle" || option == "inputformat" || option == "outputformat")
                {
                    i++;
                    continue;
                }

                if (option != null && command.Count == 0)
                {
                    continue; // -NoProfile, -NonInteractive, -NoLogo ...
                }

                command.Add(a);
            }

            if (file != null)
            {
                string path = State.HostPath(file);
                if (!File.Exists(path))
                {
                    Console.Error.WriteLine("The argument '{0}' to the -File parameter does not exist. Provide the path to an existing '.ps1' file as an argument to the -File parameter.", file);
                    return 1;
                }

                Console.Error.WriteLine("powershell.exe (stand-in): this Windows has no PowerShell engine to run {0}.", file);
                return 1;
            }

            string text = string.Join(" ", command);
            Match import = Regex.Match(text, @"Import-Module\s+(?:-Name\s+)?'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
            if (import.Success && !File.Exists(State.HostPath(import.Groups[1].Value.Replace("''", "'"))))
            {
                Console.Error.WriteLine("Import-Module : The specified module '{0}' was not loaded because no valid module file was found in any module directory.",
                    import.Groups[1].Value.Replace("''", "'"));
                return 1;
            }

            Console.Error.WriteLine("powershell.exe (stand-in): this Windows has no PowerShell engine; nothing was run.");
            return 1;
        }
    }
}
