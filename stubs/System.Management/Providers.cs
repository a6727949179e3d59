// Stand-in for the WMI providers of Windows that src/ asks, answering from the Windows stand-in's
// state (stubs/Windows): the registry of MONO_REGISTRY_PATH, which the program shares with the
// stand-in, and the stand-in's running programs.
//  - root\cimv2: Win32_OperatingSystem (OperatingSystemSKU of the release's edition) and
//    Win32_Process (the stand-in's programs running on this Windows, its msiexec among them);
//  - root\cimv2\TerminalServices: Win32_TerminalServiceSetting (SetAllowTSConnections) and
//    Win32_TSGeneralSetting (SetUserAuthenticationRequired), on the Terminal Server key;
//  - root\Microsoft\SqlServer\ComputerManagementNN: SqlServiceAdvancedProperty of each SQL Server
//    database engine installed, in the namespace of its major version; a namespace without one
//    does not exist.
// Any other namespace or class is WMI's "Invalid namespace " or "Invalid class ".
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    internal static class Providers
    {
        private const string TerminalServer = @"System\CurrentControlSet\Control\Terminal Server";
        private const string SqlServer = @"SOFTWARE\Microsoft\Microsoft SQL Server";

        /// <summary>The SKU numbers of the editions (EditionID) of the stand-in's releases.</summary>
        private static readonly Dictionary<string, uint> Skus = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "ServerDatacenter", 8 },  // PRODUCT_DATACENTER_SERVER
            { "Enterprise", 4 },        // PRODUCT_ENTERPRISE
            { "ServerRdsh", 175 },      // PRODUCT_SERVERRDSH, the multi-session edition
        };

        /// <summary>The programs winhost runs as programs of Windows (stubs/Windows/System32).</summary>
        private static readonly string[] WindowsPrograms = { "msiexec", "sc", "net", "dism", "cmd.exe", "powershell.exe", "shutdown", "reg" };

        /// <summary>The instances of a class in a namespace.</summary>
        public static IEnumerable<ManagementObject> Instances(string ns, string className)
        {
            string name = className.ToLowerInvariant();
            switch (ns.ToLowerInvariant())
            {
                case @"root\cimv2":
                    if (name == "win32_operatingsystem")
                    {
                        return new[] { OperatingSystem() };
                    }
                    if (name == "win32_process")
                    {
                        return Processes();
                    }
                    break;
                case @"root\cimv2\terminalservices":
                    if (name == "win32_terminalservicesetting")
                    {
                        return new[] { TerminalServiceSetting() };
                    }
                    if (name == "win32_tsgeneralsetting")
                    {
                        return new[] { TSGeneralSetting("RDP-Tcp") };
                    }
                    break;
                default:
                    Match sql = Regex.Match(ns, @"^root\\Microsoft\\SqlServer\\ComputerManagement(\d*)$", RegexOptions.IgnoreCase);
                    List<string> engines = sql.Success ? SqlEngines(sql.Groups[1].Value) : null;
                    if (engines == null || engines.Count == 0)
                    {
                        throw new ManagementException("Invalid namespace ");
                    }
                    if (name == "sqlserviceadvancedproperty")
                    {
                        return engines.SelectMany(SqlServiceAdvancedProperties).ToList();
                    }
                    break;
            }

            throw new ManagementException("Invalid class ");
        }

        private static KeyValuePair<string, object> Property(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        /// <summary>The Windows itself: the SKU of the edition the stand-in's release recorded.</summary>
        private static ManagementObject OperatingSystem()
        {
            using (RegistryKey version = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                string edition = version?.GetValue("EditionID") as string ?? "";
                return new ManagementObject(new[] { Property("OperatingSystemSKU", Skus.TryGetValue(edition, out uint sku) ? sku : 0u) });  // 0: PRODUCT_UNDEFINED
            }
        }

        /// <summary>
        /// The processes of this Windows: the stand-in's programs (mono running winhost.exe) with
        /// this state folder, found in /proc. Name is the program's (msiexec.exe), CommandLine the
        /// program and its arguments.
        /// </summary>
        private static IEnumerable<ManagementObject> Processes()
        {
            string state = StateFolder(Environment.GetEnvironmentVariable);
            List<ManagementObject> processes = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                string[] arguments = NulSeparated(Path.Combine(folder, "cmdline"));
                int host = Array.FindIndex(arguments, a => Path.GetFileName(a) == "winhost.exe");
                if (host < 0 || host + 1 >= arguments.Length)
                {
                    continue;
                }

                string[] environment = NulSeparated(Path.Combine(folder, "environ"));
                Dictionary<string, string> variables = environment.Select(v => v.Split(new[] { '=' }, 2)).Where(v => v.Length == 2)
                                                                  .GroupBy(v => v[0]).ToDictionary(g => g.Key, g => g.First()[1]);
                if (StateFolder(v => variables.TryGetValue(v, out string value) ? value : null) != state)
                {
                    continue;
                }

                string program = arguments[host + 1];
                string image = !WindowsPrograms.Contains(program) ? "winhost.exe" : program.EndsWith(".exe", StringComparison.Ordinal) ? program : program + ".exe";
                string commandLine = string.Join(" ", arguments.Skip(host + 1).Select(a => a.Length == 0 || a.Any(char.IsWhiteSpace) ? "\"" + a + "\"" : a));
                processes.Add(new ManagementObject(new[] { Property("Name", image), Property("CommandLine", commandLine) }));
            }

            return processes;
        }

        /// <summary>A /proc file of NUL-separated strings; none when the process has ended or is another user's.</summary>
        private static string[] NulSeparated(string path)
        {
            try
            {
                return File.ReadAllText(path, Encoding.UTF8).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return new string[0];
            }
        }

        /// <summary>The stand-in's state folder for a process's environment (as stubs/Windows/winhost/State.cs).</summary>
        private static string StateFolder(Func<string, string> variable)
        {
            string state = variable("OBROTRO_WINDOWS_STATE");
            if (string.IsNullOrEmpty(state))
            {
                string tmp = variable("TMPDIR");
                state = Path.Combine(string.IsNullOrEmpty(tmp) ? "/tmp" : tmp, "obrotro-windows-state");
            }

            return Path.GetFullPath(state);
        }

        /// <summary>
        /// Remote Desktop connections: allowed when fDenyTSConnections is 0. This Windows has no
        /// firewall, so ModifyFirewallException changes nothing.
        /// </summary>
        private static ManagementObject TerminalServiceSetting()
        {
            return new ManagementObject(
                new[] { Property("AllowTSConnections", ReadDword(TerminalServer, "fDenyTSConnections", 1) == 0 ? 1u : 0u) },
                new Dictionary<string, WmiMethod>(StringComparer.OrdinalIgnoreCase)
                {
                    { "SetAllowTSConnections", new WmiMethod(p => WriteDword(TerminalServer, "fDenyTSConnections", Convert.ToUInt32(p["AllowTSConnections"]) == 1 ? 0 : 1), "AllowTSConnections", "ModifyFirewallException") },
                });
        }

        /// <summary>A Remote Desktop listener (Windows has RDP-Tcp): its WinStations key.</summary>
        private static ManagementObject TSGeneralSetting(string terminalName)
        {
            string key = TerminalServer + @"\WinStations\" + terminalName;
            return new ManagementObject(
                new[] { Property("TerminalName", terminalName), Property("UserAuthenticationRequired", (uint)ReadDword(key, "UserAuthentication", 0)) },
                new Dictionary<string, WmiMethod>(StringComparer.OrdinalIgnoreCase)
                {
                    { "SetUserAuthenticationRequired", new WmiMethod(p => WriteDword(key, "UserAuthentication", Convert.ToInt32(p["UserAuthenticationRequired"])), "UserAuthenticationRequired") },
                });
        }

        private static int ReadDword(string key, string name, int missing)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
            {
                return k?.GetValue(name) is int value ? value : missing;
            }
        }

        /// <summary>Writes a DWORD under HKLM; the method's ReturnValue is 0, success.</summary>
        private static uint WriteDword(string key, string name, int value)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue(name, value, RegistryValueKind.DWord);
            }

            return 0;
        }

        /// <summary>
        /// The database engines installed (Instance Names\SQL: their instance ids, such as
        /// MSSQL15.SQLEXPRESS) of the major version a ComputerManagement namespace stands for (no
        /// number: SQL Server 2005, 9).
        /// </summary>
        private static List<string> SqlEngines(string namespaceVersion)
        {
            int major = namespaceVersion.Length == 0 ? 9 : int.Parse(namespaceVersion, CultureInfo.InvariantCulture);
            List<string> engines = new List<string>();
            using (RegistryKey names = Registry.LocalMachine.OpenSubKey(SqlServer + @"\Instance Names\SQL"))
            {
                foreach (string instance in names?.GetValueNames() ?? new string[0])
                {
                    string id = names.GetValue(instance) as string ?? "";
                    Match version = Regex.Match(id, @"^MSSQL(\d*)");
                    if (version.Success && (version.Groups[1].Value.Length == 0 ? 9 : int.Parse(version.Groups[1].Value, CultureInfo.InvariantCulture)) == major)
                    {
                        engines.Add(id);
                    }
                }
            }

            return engines;
        }

        /// <summary>
        /// The advanced property of an engine's service (SqlServiceType 1) that its Setup key
        /// records: SKUNAME (Edition).
        /// </summary>
        private static IEnumerable<ManagementObject> SqlServiceAdvancedProperties(string instanceId)
        {
            using (RegistryKey setup = Registry.LocalMachine.OpenSubKey(SqlServer + @"\" + instanceId + @"\Setup"))
            {
                return setup?.GetValue("Edition") is string edition
                    ? new[] { new ManagementObject(new[] { Property("SqlServiceType", 1u), Property("PropertyName", "SKUNAME"), Property("PropertyStrValue", edition) }) }
                    : new ManagementObject[0];
            }
        }
    }
}
