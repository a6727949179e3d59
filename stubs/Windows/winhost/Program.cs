// winhost.exe: the programs of the Windows stand-in. The scripts in ../System32 (msiexec, sc,
// net, dism, cmd.exe, powershell.exe, shutdown, winhost) run it as "winhost.exe NAME ARGS...".
// Each program answers from the stand-in's state folder (State.cs); see ../README.md.
using System;
using System.Linq;

namespace Obrotro.WindowsStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: winhost.exe PROGRAM [ARGUMENTS...]  (see stubs/Windows/README.md)");
                return 87;
            }

            string program = args[0].ToLowerInvariant();
            string[] rest = args.Skip(1).ToArray();
            int exitCode;
            try
            {
                State.Init();
                exitCode = Run(program, rest, args[0]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("winhost {0}: {1}", program, e);
                exitCode = 1;
            }

            if (program != "init" && program != "version")
            {
                // Windows exit codes are 32-bit; a Linux process passes on only the low 8 bits of
                // its exit code, so whoever runs this sees exitCode & 255. The whole code is in
                // the state's commands.log.
                State.RecordCommand(program, rest, exitCode);
                if (exitCode < 0 || exitCode > 255)
                {
                    Console.Error.WriteLine("{0}: exit code {1} (a Linux process passes on {2})", program, exitCode, exitCode & 255);
                }
            }

            return exitCode;
        }

        private static int Run(string program, string[] rest, string name)
        {
            {
                switch (program)
                {
                    case "msiexec":
                        return Msiexec.Run(rest);
                    case "sc":
                        return Services.Sc(rest);
                    case "net":
                        return Services.Net(rest);
                    case "dism":
                        return Dism.Run(rest);
                    case "cmd":
                    case "cmd.exe":
                        return Cmd.Run(rest);
                    case "powershell":
                    case "powershell.exe":
                        return Cmd.PowerShell(rest);
                    case "shutdown":
                        return Boot.Shutdown(rest);
                    case "boot":
                        return Boot.Run(rest);
                    case "tool":
                        return Installers.Tool(rest);
                    case "bundle":
                        return Installers.Bundle(rest);
                    case "reg":
                    case "reg.exe":
                        return Reg.Run(rest);
                    case "init":
                        Console.WriteLine("Windows stand-in: {0} ({1}), state in {2}", State.Release.Name, State.Architecture, State.Dir);
                        return 0;
                    case "version":
                        Console.WriteLine("{0} {1} {2}.{3}.{4} {5}", State.Release.Name, State.Architecture,
                            State.Release.Major, State.Release.Minor, State.Release.Build, State.Release.IsServer ? "server" : "workstation");
                        return 0;
                    default:
                        Console.Error.WriteLine("'{0}' is not recognized as an internal or external command, operable program or batch file.", name);
                        return 9009;
                }
            }
        }
    }
}
