// Stand-in for the Service Control Manager and its commands "sc" (query, qc, start, stop,
// config: what the program runs) and "net" (start, stop). The services are the
// state's services/NAME.txt records: those a fresh Windows has (SeedFreshWindows) and those the
// stand-in's packages installed. Output and exit codes are those of Windows' sc.exe and net.exe.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Obrotro.WindowsStandIn
{
    /// <summary>
    /// Keeps each service as a record file under the state's services folder, reloaded and saved
    /// through Find, All, Load and Save on every command, so sc and net work on state shared
    /// between runs of winhost.
    /// </summary>
    internal sealed class Service
    {
        public string Name, DisplayName, BinaryPath, Product;
        public int State = 1;       // 1 stopped, 4 running
        public int StartType = 3;   // 0 boot, 1 system, 2 auto, 3 demand, 4 disabled
        public bool Delayed;
        public List<string> DependsOn = new List<string>();
    }

    internal static class Services
    {
        private const int ErrorServiceDoesNotExist = 1060;
        private const int ErrorServiceAlreadyRunning = 1056;
        private const int ErrorServiceNotActive = 1062;
        private const int ErrorDependentServicesRunning = 1051;
        private const int ErrorServiceDisabled = 1058;
        private const int ErrorServiceExists = 1073;
        private const int ErrorServiceDependencyFail = 1068;

        private static string FolderPath => State.PathOf("services");

        private static string PathOf(string name) => Path.Combine(FolderPath, name.ToLowerInvariant() + ".txt");

        /// <summary>The services a fresh Windows has that the setup program looks at.</summary>
        public static void SeedFreshWindows()
        {
            Save(new Service { Name = "msiserver", DisplayName = "Windows Installer", StartType = 3, State = 1, BinaryPath = @"C:\Windows\system32\msiexec.exe /V" });
            Save(new Service { Name = "wuauserv", DisplayName = "Windows Update", StartType = 3, State = 1, BinaryPath = @"C:\Windows\system32\svchost.exe -k netsvcs -p" });
            Save(new Service { Name = "Spooler", DisplayName = "Print Spooler", StartType = 2, State = 4, BinaryPath = @"C:\Windows\System32\spoolsv.exe" });
            Save(new Service { Name = "EventLog", DisplayName = "Windows Event Log", StartType = 2, State = 4, BinaryPath = @"C:\Windows\System32\svchost.exe -k LocalServiceNetworkRestricted -p" });
            Save(new Service { Name = "WinRM", DisplayName = "Windows Remote Management (WS-Management)", StartType = 2, State = 4, BinaryPath = @"C:\Windows\System32\svchost.exe -k NetworkService -p" });
            Save(new Service { Name = "LanmanServer", DisplayName = "Server", StartType = 2, State = 4, BinaryPath = @"C:\Windows\system32\svchost.exe -k netsvcs -p" });
        }

        public static Service Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            string path = PathOf(name);
            if (File.Exists(path))
            {
                return Load(path);
            }

            // net.exe also takes display names.
            return All().FirstOrDefault(s => string.Equals(s.DisplayName, name, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<Service> All()
        {
            if (!Directory.Exists(FolderPath))
            {
                return Enumerable.Empty<Service>();
            }

            return Directory.GetFiles(FolderPath, "*.txt").OrderBy(p => p, StringComparer.Ordinal).Select(Load).ToList();
        }

        private static Service Load(string path)
        {
            var record = State.ReadRecord(path);
            return new Service
            {
                Name = record.Get("Name"),
                DisplayName = record.Get("DisplayName") ?? record.Get("Name"),
                BinaryPath = record.Get("BinaryPath") ?? "",
                Product = record.Get("Product") ?? "",
                State = int.Parse(record.Get("State") ?? "1", CultureInfo.InvariantCulture),
                StartType = int.Parse(record.Get("StartType") ?? "3", CultureInfo.InvariantCulture),
                Delayed = record.Get("Delayed") == "1",
                DependsOn = (record.Get("DependsOn") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
            };
        }

        public static void Save(Service s)
        {
            State.WriteRecord(PathOf(s.Name), new[]
            {
                new KeyValuePair<string, string>("Name", s.Name),
                new KeyValuePair<string, string>("DisplayName", s.DisplayName ?? s.Name),
                new KeyValuePair<string, string>("State", s.State.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("StartType", s.StartType.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("Delayed", s.Delayed ? "1" : "0"),
                new KeyValuePair<string, string>("DependsOn", string.Join(",", s.DependsOn)),
                new KeyValuePair<string, string>("BinaryPath", s.BinaryPath ?? ""),
                new KeyValuePair<string, string>("Product", s.Product ?? ""),
            });
        }

        public static void Delete(string name)
        {
            string path = PathOf(name);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Parses a start type in the words of "sc config NAME start= TYPE".</summary>
        public static bool ParseStartType(string word, out int startType, out bool delayed)
        {
            delayed = false;
            switch ((word ?? "").ToLowerInvariant())
            {
                case "boot": startType = 0; return true;
                case "system": startType = 1; return true;
                case "auto": startType = 2; return true;
                case "delayed-auto": startType = 2; delayed = true; return true;
                case "demand": startType = 3; return true;
                case "disabled": startType = 4; return true;
                default: startType = -1; return false;
            }
        }

        private static string StartTypeName(int startType)
        {
            switch (startType)
            {
                case 0: return "BOOT_START";
                case 1: return "SYSTEM_START";
                case 2: return "AUTO_START";
                case 3: return "DEMAND_START";
                default: return "DISABLED";
            }
        }

        private static string StateName(int state)
        {
            switch (state)
            {
                case 1: return "STOPPED";
                case 2: return "START_PENDING";
                case 3: return "STOP_PENDING";
                case 4: return "RUNNING";
                case 7: return "PAUSED";
                default: return "UNKNOWN";
            }
        }

        /// <summary>Running services that depend on this one.</summary>
        private static List<Service> RunningDependents(Service service)
        {
            return All().Where(s => s.State == 4 && s.DependsOn.Any(d => string.Equals(d, service.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>Starts a service and what it depends on; 0 or a Win32 error.</summary>
        public static int Start(Service service)
        {
            if (service.State == 4)
            {
                return ErrorServiceAlreadyRunning;
            }

            if (service.StartType == 4)
            {
                return ErrorServiceDisabled;
            }

            foreach (string dependency in service.DependsOn)
            {
                Service d = Find(dependency);
                if (d == null || (d.State != 4 && Start(d) != 0))
                {
                    return ErrorServiceDependencyFail;
                }
            }

            // The state goes straight to 4, so sc start prints RUNNING; sc.exe usually reports 2
            // START_PENDING while the service starts.
            service.State = 4;
            Save(service);
            return 0;
        }

        /// <summary>Stops a service (and with stopDependents those depending on it); 0 or a Win32 error.</summary>
        public static int Stop(Service service, bool stopDependents)
        {
            if (service.State == 1)
            {
                return ErrorServiceNotActive;
            }

            List<Service> dependents = RunningDependents(service);
            if (dependents.Count > 0)
            {
                if (!stopDependents)
                {
                    return ErrorDependentServicesRunning;
                }

                foreach (Service d in dependents)
                {
                    Stop(d, true);
                }
            }

            // Likewise the service is STOPPED at once, where sc.exe usually reports 3
            // STOP_PENDING.
            service.State = 1;
            Save(service);
            return 0;
        }

        private static void PrintStatus(Service s)
        {
            Console.WriteLine();
            Console.WriteLine("SERVICE_NAME: {0}", s.Name);
            // TYPE is fixed at 10 WIN32_OWN_PROCESS for every service; sc.exe shows each service's
            // own type, such as WIN32_SHARE_PROCESS for services run by svchost.
            Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
            Console.WriteLine("        STATE              : {0}  {1}", s.State, StateName(s.State));
            Console.WriteLine(s.State == 4 ? "                                (STOPPABLE, NOT_PAUSABLE, ACCEPTS_SHUTDOWN)"
                                           : "                                (NOT_STOPPABLE, NOT_PAUSABLE, IGNORES_SHUTDOWN)");
            Console.WriteLine("        WIN32_EXIT_CODE    : 0  (0x0)");
            Console.WriteLine("        SERVICE_EXIT_CODE  : 0  (0x0)");
            Console.WriteLine("        CHECKPOINT         : 0x0");
            Console.WriteLine("        WAIT_HINT          : 0x0");
        }

        private static int Fail(string operation, int error)
        {
            string text;
            switch (error)
            {
                case ErrorServiceDoesNotExist: text = "The specified service does not exist as an installed service."; break;
                case ErrorServiceAlreadyRunning: text = "An instance of the service is already running."; break;
                case ErrorServiceNotActive: text = "The service has not been started."; break;
                case ErrorDependentServicesRunning: text = "A stop control has been sent to a service that other running services are dependent on."; break;
                case ErrorServiceDisabled: text = "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it."; break;
                case ErrorServiceExists: text = "The specified service already exists."; break;
                case ErrorServiceDependencyFail: text = "The dependency service or group failed to start."; break;
                default: text = "The parameter is incorrect."; break;
            }

            Console.WriteLine("[SC] {0} FAILED {1}:", operation, error);
            Console.WriteLine();
            Console.WriteLine(text);
            Console.WriteLine();
            return error;
        }

        /// <summary>"option= value" pairs of sc config.</summary>
        private static Dictionary<string, string> Options(string[] args, int from)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = from; i < args.Length; i++)
            {
                string a = args[i];
                if (a.EndsWith("=", StringComparison.Ordinal) && i + 1 < args.Length)
                {
                    options[a.TrimEnd('=')] = args[++i];
                }
                else if (a.Contains("= "))
                {
                    int eq = a.IndexOf("= ", StringComparison.Ordinal);
                    options[a.Substring(0, eq)] = a.Substring(eq + 2);
                }
            }

            return options;
        }

        public static int Sc(string[] argv)
        {
            List<string> args = argv.ToList();
            if (args.Count > 0 && args[0].StartsWith(@"\\", StringComparison.Ordinal))
            {
                args.RemoveAt(0); // \\server: this machine
            }

            if (args.Count == 0)
            {
                Console.WriteLine("DESCRIPTION:");
                Console.WriteLine("        SC is a command line program used for communicating with the");
                Console.WriteLine("        Service Control Manager and services.");
                Console.WriteLine("USAGE:");
                Console.WriteLine("        sc <server> [command] [service name] <option1> <option2>...");
                return 0;
            }

            string command = args[0].ToLowerInvariant();
            string name = args.Count > 1 ? args[1] : null;
            // Find also matches display names, so sc here accepts "Windows Update" where sc.exe
            // answers 1060 and takes only the service name.
            Service service = name == null ? null : Find(name);

            switch (command)
            {
                case "query":
                    if (name == null || name.Contains("="))
                    {
                        // Only running services are listed, whatever options follow; sc.exe with
                        // state= all or state= inactive also lists stopped ones.
                        foreach (Service s in All().Where(s => s.State == 4))
                        {
                            PrintStatus(s);
                        }

                        return 0;
                    }

                    if (service == null)
                    {
                        return Fail("EnumQueryServicesStatus:OpenService", ErrorServiceDoesNotExist);
                    }

                    PrintStatus(service);
                    return 0;

                case "qc":
                    if (service == null)
                    {
                        return Fail("OpenService", ErrorServiceDoesNotExist);
                    }

                    Console.WriteLine("[SC] QueryServiceConfig SUCCESS");
                    Console.WriteLine();
                    Console.WriteLine("SERVICE_NAME: {0}", service.Name);
                    Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
                    Console.WriteLine("        START_TYPE         : {0}   {1}{2}", service.StartType, StartTypeName(service.StartType),
                        service.Delayed ? "  (DELAYED)" : "");
                    Console.WriteLine("        ERROR_CONTROL      : 1   NORMAL");
                    Console.WriteLine("        BINARY_PATH_NAME   : {0}", service.BinaryPath);
                    Console.WriteLine("        LOAD_ORDER_GROUP   :");
                    Console.WriteLine("        TAG                : 0");
                    Console.WriteLine("        DISPLAY_NAME       : {0}", service.DisplayName);
                    Console.WriteLine("        DEPENDENCIES       : {0}", string.Join(Environment.NewLine + "                           : ", service.DependsOn));
                    // The account is always LocalSystem here; sc.exe shows the service's
                    // configured account, such as NT AUTHORITY\LocalService.
                    Console.WriteLine("        SERVICE_START_NAME : LocalSystem");
                    return 0;

                case "start":
                {
                    if (service == null)
                    {
                        return Fail("StartService: OpenService", ErrorServiceDoesNotExist);
                    }

                    int rc = Start(service);
                    if (rc != 0)
                    {
                        return Fail("StartService", rc);
                    }

                    PrintStatus(service);
                    return 0;
                }

                case "stop":
                {
                    if (service == null)
                    {
                        return Fail("ControlService: OpenService", ErrorServiceDoesNotExist);
                    }

                    int rc = Stop(service, false);
                    if (rc != 0)
                    {
                        return Fail("ControlService", rc);
                    }

                    PrintStatus(service);
                    return 0;
                }

                case "config":
                {
                    if (service == null)
                    {
                        return Fail("OpenService", ErrorServiceDoesNotExist);
                    }

                    // Options other than start, DisplayName, binPath and depend are dropped
                    // without a message; sc.exe also applies type, error, group, obj and password.
                    var options = Options(args.ToArray(), 2);
                    string value;
                    if (options.TryGetValue("start", out value))
                    {
                        int startType;
                        bool delayed;
                        if (!ParseStartType(value, out startType, out delayed))
                        {
                            return Fail("ChangeServiceConfig", 87);
                        }

                        service.StartType = startType;
                        service.Delayed = delayed;
                    }

                    if (options.TryGetValue("DisplayName", out value))
                    {
                        service.DisplayName = value;
                    }

                    if (options.TryGetValue("binPath", out value))
                    {
                        service.BinaryPath = value;
                    }

                    if (options.TryGetValue("depend", out value))
                    {
                        service.DependsOn = value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    Save(service);
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                }

                // Commands besides query, qc, start, stop and config, such as create and delete,
                // answer 87 here; sc.exe carries them out.
                default:
                    Console.WriteLine("[SC] The command {0} is not known to this Windows.", args[0]);
                    return 87;
            }
        }

        public static int Net(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("The syntax of this command is:");
                Console.WriteLine();
                Console.WriteLine("NET [ START | STOP ]");
                return 1;
            }

            string command = args[0].ToLowerInvariant();
            bool yes = args.Any(a => string.Equals(a, "/y", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "/yes", StringComparison.OrdinalIgnoreCase));
            string name = string.Join(" ", args.Skip(1).Where(a => !a.StartsWith("/", StringComparison.Ordinal)));

            switch (command)
            {
                case "start":
                {
                    if (name.Length == 0)
                    {
                        Console.WriteLine("These Windows services are started:");
                        Console.WriteLine();
                        foreach (Service s in All().Where(s => s.State == 4))
                        {
                            Console.WriteLine("   {0}", s.DisplayName);
                        }

                        Console.WriteLine();
                        Console.WriteLine("The command completed successfully.");
                        return 0;
                    }

                    Service service = Find(name);
                    if (service == null)
                    {
                        Console.WriteLine("The service name is invalid.");
                        Console.WriteLine();
                        Console.WriteLine("More help is available by typing NET HELPMSG 2185.");
                        return 2;
                    }

                    int rc = Start(service);
                    if (rc == ErrorServiceAlreadyRunning)
                    {
                        Console.WriteLine("The requested service has already been started.");
                        return 2;
                    }

                    if (rc != 0)
                    {
                        // net.exe follows this line with the error's text, such as the
                        // disabled-service message for 1058; here only the number is printed.
                        Console.WriteLine("System error {0} has occurred.", rc);
                        return 2;
                    }

                    Console.WriteLine("The {0} service is starting.", service.DisplayName);
                    Console.WriteLine("The {0} service was started successfully.", service.DisplayName);
                    return 0;
                }

                case "stop":
                {
                    Service service = Find(name);
                    if (service == null)
                    {
                        Console.WriteLine("The service name is invalid.");
                        Console.WriteLine();
                        Console.WriteLine("More help is available by typing NET HELPMSG 2185.");
                        return 2;
                    }

                    if (service.State != 4)
                    {
                        Console.WriteLine("The {0} service is not started.", service.DisplayName);
                        return 2;
                    }

                    List<Service> dependents = RunningDependents(service);
                    if (dependents.Count > 0)
                    {
                        Console.WriteLine("The following services are dependent on the {0} service.", service.DisplayName);
                        Console.WriteLine("Stopping the {0} service will also stop these services.", service.DisplayName);
                        Console.WriteLine();
                        foreach (Service d in dependents)
                        {
                            Console.WriteLine("   {0}", d.DisplayName);
                        }

                        Console.WriteLine();
                        if (!yes)
                        {
                            // net.exe waits for a Y or N answer here; this stub prints the
                            // question and returns 2 without reading input, so only /y lets the
                            // stop go on.
                            Console.WriteLine("Do you want to continue this operation? (Y/N) [N]: ");
                            return 2;
                        }
                    }

                    Stop(service, true);
                    Console.WriteLine("The {0} service is stopping.", service.DisplayName);
                    Console.WriteLine("The {0} service was stopped successfully.", service.DisplayName);
                    return 0;
                }

                default:
                    Console.WriteLine("The syntax of this command is:");
                    Console.WriteLine();
                    Console.WriteLine("NET [ START | STOP ]");
                    return 1;
            }
        }
    }
}
