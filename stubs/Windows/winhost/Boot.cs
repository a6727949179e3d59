// Restarts of the stand-in's Windows.
//  - shutdown.exe: "shutdown /r /t 10 /d p:4:2" (or /s) records the request in the state's
//    reboot.txt; "shutdown /a" withdraws it. Nothing is restarted: there is no machine to restart.
//  - "winhost boot": what Windows does when it starts again: the recorded request is done with,
//    the pending file operations are carried out (HKLM\SYSTEM\CurrentControlSet\Control\Session
//    Manager\PendingFileRenameOperations(2)) and the other restart markers cleared (Component
//    Based Servicing\RebootPending, WindowsUpdate\Auto Update\RebootRequired), services start
//    as their start types say, and at logon the commands under
//    HKLM\Software\Microsoft\Windows\CurrentVersion\RunOnce run, one after the other, each
//    awaited with whatever it starts; a value is deleted before its command runs, or after it
//    when its name starts with "!". Run entries are left alone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.WindowsStandIn
{
    /// <summary>
    /// Carries out the restart that shutdown.exe asks for. Shutdown writes reboot.txt in the state
    /// or removes it. Run, at a simulated boot, uses up that request, applies pending renames,
    /// clears the restart markers, sets service states and runs the RunOnce commands in turn; it
    /// returns 1 when any command's program is not found.
    /// </summary>
    internal static class Boot
    {
        private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string SessionManagerKey = @"SYSTEM\CurrentControlSet\Control\Session Manager";

        private static string RequestPath => State.PathOf("reboot.txt");

        public static int Shutdown(string[] args)
        {
            var switches = args.Select(a => a.ToLowerInvariant()).ToList();
            Func<string, string> value = name =>
            {
                int i = switches.IndexOf(name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            };

            if (switches.Contains("/a"))
            {
                if (!File.Exists(RequestPath))
                {
                    Console.Error.WriteLine("Unable to abort the system shutdown because no shutdown was in progress.(1116)");
                    return 1116;
                }

                File.Delete(RequestPath);
                return 0;
            }

            // Here /p, /l, /h and every other switch that is not /r, /s or /g only prints the
            // usage and does nothing; shutdown.exe turns the machine off, logs off or hibernates
            // for them.
            string action = switches.Contains("/r") ? "restart" : switches.Contains("/s") ? "shutdown" : switches.Contains("/g") ? "restart" : null;
            if (action == null)
            {
                Console.WriteLine("Usage: shutdown [/i | /l | /s | /sg | /r | /g | /a | /p | /h | /e | /o] [/hybrid] [/soft] [/fw] [/f]");
                Console.WriteLine("    [/m \\\\computer][/t xxx][/d [p|u:]xx:yy [/c \"comment\"]]");
                return 0;
            }

            if (File.Exists(RequestPath))
            {
                Console.Error.WriteLine("A system shutdown has already been scheduled.(1190)");
                return 1190;
            }

            File.WriteAllLines(RequestPath, new[]
            {
                "Action=" + action,
                "Delay=" + (value("/t") ?? "30"),
                "Reason=" + (value("/d") ?? ""),
                "Comment=" + (value("/c") ?? ""),
                "Requested=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                "Arguments=" + string.Join(" ", args),
            });
            return 0;
        }

        public static int Run(string[] args)
        {
            if (File.Exists(RequestPath))
            {
                Console.WriteLine("Restarting as requested: {0}", File.ReadAllLines(RequestPath).FirstOrDefault(l => l.StartsWith("Arguments=", StringComparison.Ordinal)));
                File.Delete(RequestPath);
            }

            PendingFileOperations();
            foreach (string key in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                                           @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }

            foreach (Service service in Services.All())
            {
                // Only start type 2 (automatic) ends up running. Boot-start and system-start
                // entries (0 and 1), which Windows also starts, end up stopped here.
                service.State = service.StartType == 2 ? 4 : 1;
                Services.Save(service);
            }

            return RunOnce();
        }

        private static void PendingFileOperations()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SessionManagerKey, true))
            {
                if (key == null)
                {
                    return;
                }

                foreach (string name in new[] { "PendingFileRenameOperations", "PendingFileRenameOperations2" })
                {
                    string[] operations = key.GetValue(name) as string[];
                    if (operations == null)
                    {
                        continue;
                    }

                    // Pairs of source and target; an empty target deletes the source.
                    for (int i = 0; i + 1 < operations.Length; i += 2)
                    {
                        string source = State.HostPath(operations[i]);
                        string target = operations[i + 1].TrimStart('!');
                        try
                        {
                            if (target.Length == 0)
                            {
                                if (File.Exists(source))
                                {
                                    File.Delete(source);
                                }
                                else if (Directory.Exists(source))
                                {
                                    // Deletes the directory with everything in it, whereas Windows
                                    // deletes a directory marked this way only when it is empty.
                                    Directory.Delete(source, true);
                                }
                            }
                            else if (File.Exists(source))
                            {
                                // An existing target is replaced whether or not the entry's target
                                // starts with "!", the prefix Windows needs before it replaces an
                                // existing file.
                                string hostTarget = State.HostPath(target);
                                if (File.Exists(hostTarget))
                                {
                                    File.Delete(hostTarget);
                                }

                                File.Move(source, hostTarget);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine("Pending file operation on {0} failed: {1}", source, e.Message);
                        }
                    }

                    key.DeleteValue(name, false);
                }
            }
        }

        private static int RunOnce()
        {
            int failures = 0;
            // Only the machine's RunOnce key is read here; Windows also runs the current user's
            // RunOnce entries at logon.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RunOnceKey, true))
            {
                if (key == null)
                {
                    return 0;
                }

                foreach (string name in key.GetValueNames())
                {
                    string command = key.GetValue(name) as string;
                    bool deleteAfter = name.StartsWith("!", StringComparison.Ordinal);
                    if (!deleteAfter)
                    {
                        key.DeleteValue(name, false);
                        key.Flush();
                    }

                    if (!string.IsNullOrEmpty(command))
                    {
                        Console.WriteLine("RunOnce {0}: {1}", name, command);
                        int rc = RunAndWait(command);
                        Console.WriteLine("RunOnce {0}: exit code {1}", name, rc);
                        if (rc < 0)
                        {
                            failures++;
                        }
                    }

                    if (deleteAfter)
                    {
                        key.DeleteValue(name, false);
                        key.Flush();
                    }
                }
            }

            return failures == 0 ? 0 : 1;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int prctl(int option, ulong arg2, ulong arg3, ulong arg4, ulong arg5);

        [DllImport("libc", SetLastError = true)]
        private static extern int waitpid(int pid, out int status, int options);

        private const int PR_SET_CHILD_SUBREAPER = 36;
        private const int WNOHANG = 1;

        /// <summary>
        /// Runs a RunOnce command line as Windows does (an unquoted path with spaces is taken up
        /// to the first ".exe" that exists) and waits until it and everything it started have
        /// ended. Returns its exit code, or -1 when it could not be started.
        /// </summary>
        private static int RunAndWait(string command)
        {
            string program, arguments;
            SplitCommandLine(command, out program, out arguments);
            string hostProgram = State.HostPath(program);
            if (!File.Exists(hostProgram))
            {
                Console.Error.WriteLine("RunOnce: {0} was not found.", program);
                return -1;
            }

            // Programs that this one starts and leaves behind are adopted by this process, so
            // that they can be awaited too.
            prctl(PR_SET_CHILD_SUBREAPER, 1, 0, 0, 0);
            int exitCode;
            var startInfo = new ProcessStartInfo(hostProgram, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(hostProgram) };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                exitCode = process.ExitCode;
            }

            int me = Process.GetCurrentProcess().Id;
            while (true)
            {
                int status;
                while (waitpid(-1, out status, WNOHANG) > 0)
                {
                }

                bool anyChild = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Any(pid =>
                {
                    try
                    {
                        string stat = File.ReadAllText("/proc/" + pid + "/stat");
                        string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                        return fields[1] == me.ToString(CultureInfo.InvariantCulture) && fields[0] != "Z";
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                });
                if (!anyChild)
                {
                    break;
                }

                Thread.Sleep(200);
            }

            return exitCode;
        }

        private static void SplitCommandLine(string command, out string program, out string arguments)
        {
            string c = command.Trim();
            if (c.StartsWith("\"", StringComparison.Ordinal))
            {
                int close = c.IndexOf('"', 1);
                program = close > 0 ? c.Substring(1, close - 1) : c.Substring(1);
                arguments = close > 0 ? c.Substring(close + 1).Trim() : "";
                return;
            }

            // Unquoted: the shortest prefix ending in ".exe" that names an existing file, else up
            // to the first blank.
            int at = 0;
            while ((at = c.IndexOf(".exe", at, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                string candidate = c.Substring(0, at + 4);
                if (File.Exists(State.HostPath(candidate)))
                {
                    program = candidate;
                    arguments = c.Substring(at + 4).Trim();
                    return;
                }

                at += 4;
            }

            int space = c.IndexOf(' ');
            program = space < 0 ? c : c.Substring(0, space);
            arguments = space < 0 ? "" : c.Substring(space + 1);
        }
    }
}
