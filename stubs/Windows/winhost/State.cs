// The stand-in's Windows: its settings (OBROTRO_WINDOWS, OBROTRO_WINDOWS_ARCH), its state folder
// (OBROTRO_WINDOWS_STATE) and what a fresh Windows of that release has in it (State.Init), plus
// the helpers the programs share: the registry (Mono's, in MONO_REGISTRY_PATH), Windows paths,
// and the record of the commands run.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Obrotro.WindowsStandIn
{
    internal sealed class WindowsRelease
    {
        public string Name;
        public int Major, Minor, Build;
        public bool IsServer;
        public string ProductName, EditionId, InstallationType, DisplayVersion;
        /// <summary>The .NET Framework 4.x release number the release comes with (NDP\v4\Full\Release).</summary>
        public int DotNetRelease;
        public string DotNetVersion;
    }

    internal static class State
    {
        /// <summary>The releases OBROTRO_WINDOWS names; the same table as ../native/kernel32.c.</summary>
        private static readonly WindowsRelease[] Releases =
        {
            new WindowsRelease { Name = "server2022", Major = 10, Minor = 0, Build = 20348, IsServer = true, ProductName = "Windows Server 2022 Datacenter", EditionId = "ServerDatacenter", InstallationType = "Server", DisplayVersion = "21H2", DotNetRelease = 528449, DotNetVersion = "4.8.04161" },
            new WindowsRelease { Name = "server2019", Major = 10, Minor = 0, Build = 17763, IsServer = true, ProductName = "Windows Server 2019 Datacenter", EditionId = "ServerDatacenter", InstallationType = "Server", DisplayVersion = "1809", DotNetRelease = 461814, DotNetVersion = "4.7.03190" },
            new WindowsRelease { Name = "server2016", Major = 10, Minor = 0, Build = 14393, IsServer = true, ProductName = "Windows Server 2016 Datacenter", EditionId = "ServerDatacenter", InstallationType = "Server", DisplayVersion = "1607", DotNetRelease = 394802, DotNetVersion = "4.6.01590" },
            new WindowsRelease { Name = "server2012r2", Major = 6, Minor = 3, Build = 9600, IsServer = true, ProductName = "Windows Server 2012 R2 Datacenter", EditionId = "ServerDatacenter", InstallationType = "Server", DisplayVersion = "", DotNetRelease = 378758, DotNetVersion = "4.5.51650" },
            new WindowsRelease { Name = "server2012", Major = 6, Minor = 2, Build = 9200, IsServer = true, ProductName = "Windows Server 2012 Datacenter", EditionId = "ServerDatacenter", InstallationType = "Server", DisplayVersion = "", DotNetRelease = 378389, DotNetVersion = "4.5.50709" },
            new WindowsRelease { Name = "server2008r2", Major = 6, Minor = 1, Build = 7601, IsServer = true, ProductName = "Windows Server 2008 R2 Datacenter", EditionId = "ServerDatacenter", InstallationType = "Server", DisplayVersion = "", DotNetRelease = 0, DotNetVersion = null },
            new WindowsRelease { Name = "win11", Major = 10, Minor = 0, Build = 22631, IsServer = false, ProductName = "Windows 10 Enterprise", EditionId = "Enterprise", InstallationType = "Client", DisplayVersion = "23H2", DotNetRelease = 533320, DotNetVersion = "4.8.09032" },
            new WindowsRelease { Name = "win10", Major = 10, Minor = 0, Build = 19045, IsServer = false, ProductName = "Windows 10 Enterprise", EditionId = "Enterprise", InstallationType = "Client", DisplayVersion = "22H2", DotNetRelease = 528372, DotNetVersion = "4.8.04084" },
            new WindowsRelease { Name = "win11ms", Major = 10, Minor = 0, Build = 22631, IsServer = true, ProductName = "Windows 10 Enterprise multi-session", EditionId = "ServerRdsh", InstallationType = "Client", DisplayVersion = "23H2", DotNetRelease = 533320, DotNetVersion = "4.8.09032" },
            new WindowsRelease { Name = "win10ms", Major = 10, Minor = 0, Build = 19045, IsServer = true, ProductName = "Windows 10 Enterprise multi-session", EditionId = "ServerRdsh", InstallationType = "Client", DisplayVersion = "22H2", DotNetRelease = 528372, DotNetVersion = "4.8.04084" },
        };

        public static WindowsRelease Release
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("OBROTRO_WINDOWS");
                return Releases.FirstOrDefault(r => string.Equals(r.Name, setting, StringComparison.OrdinalIgnoreCase)) ?? Releases[0];
            }
        }

        /// <summary>x64, x86 or arm64: OBROTRO_WINDOWS_ARCH, or this machine's.</summary>
        public static string Architecture
        {
            get
            {
                string setting = Environment.GetEnvironmentVariable("OBROTRO_WINDOWS_ARCH");
                if (!string.IsNullOrEmpty(setting))
                {
                    return setting.ToLowerInvariant();
                }

                switch (RuntimeInformation.OSArchitecture)
                {
                    case System.Runtime.InteropServices.Architecture.X64: return "x64";
                    case System.Runtime.InteropServices.Architecture.Arm64: return "arm64";
                    default: return "x86";
                }
            }
        }

        public static bool Is64Bit => Architecture != "x86";

        public static string Dir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("OBROTRO_WINDOWS_STATE");
                if (string.IsNullOrEmpty(dir))
                {
                    string tmp = Environment.GetEnvironmentVariable("TMPDIR");
                    dir = Path.Combine(string.IsNullOrEmpty(tmp) ? "/tmp" : tmp, "obrotro-windows-state");
                }

                return Path.GetFullPath(dir);
            }
        }

        public static string PathOf(string relative)
        {
            return Path.Combine(Dir, relative);
        }

        /// <summary>Drive C: of this Windows.</summary>
        public static string DriveC => PathOf("C");

        public static string ProgramFiles => Path.Combine(DriveC, "Program Files");

        public static string ProgramFilesX86 => Path.Combine(DriveC, Is64Bit ? "Program Files (x86)" : "Program Files");

        /// <summary>
        /// Makes the state folder a fresh Windows of the configured release the first time:
        /// drive C's folders, the services and Windows features such a Windows has, and its own
        /// registry values (in the registry of MONO_REGISTRY_PATH; done again for another
        /// registry folder).
        /// </summary>
        public static void Init()
        {
            string marker = PathOf("windows.txt");
            string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "";
            bool fresh = !File.Exists(marker);
            if (!fresh && File.ReadAllLines(marker).Contains("Registry=" + registry))
            {
                return;
            }

            Directory.CreateDirectory(Dir);
            foreach (string folder in new[] { ProgramFiles, ProgramFilesX86, Path.Combine(DriveC, "ProgramData"),
                                              Path.Combine(DriveC, "Windows", "Installer"), Path.Combine(DriveC, "Windows", "System32"),
                                              Path.Combine(DriveC, "Windows", "Temp"), PathOf("msi/products"), PathOf("services") })
            {
                Directory.CreateDirectory(folder);
            }

            if (fresh)
            {
                Services.SeedFreshWindows();
                Dism.SeedFreshWindows();
            }

            SeedRegistry();
            File.WriteAllLines(marker, new[] { "Release=" + Release.Name, "Architecture=" + Architecture, "Registry=" + registry });
        }

        private static void SeedRegistry()
        {
            WindowsRelease r = Release;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("ProductName", r.ProductName);
                key.SetValue("EditionID", r.EditionId);
                key.SetValue("InstallationType", r.InstallationType);
                key.SetValue("CurrentBuildNumber", r.Build.ToString(CultureInfo.InvariantCulture));
                key.SetValue("CurrentBuild", r.Build.ToString(CultureInfo.InvariantCulture));
                // CurrentVersion is 6.3 for every release in the table, including server2012 and
                // server2008r2, whose real registries give 6.2 and 6.1. CurrentMajorVersionNumber
                // and CurrentMinorVersionNumber are also written for those two, though real
                // Windows only has these values from Windows 10 and Windows Server 2016 onward.
                key.SetValue("CurrentVersion", "6.3");
                key.SetValue("CurrentMajorVersionNumber", r.Major, RegistryValueKind.DWord);
                key.SetValue("CurrentMinorVersionNumber", r.Minor, RegistryValueKind.DWord);
                key.SetValue("DisplayVersion", r.DisplayVersion);
                // SystemRoot, like the Program Files values written below, holds a Linux path
                // under the state folder, where a real Windows stores a drive-letter path such as
                // C:\Windows.
                key.SetValue("SystemRoot", Path.Combine(DriveC, "Windows"));
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion"))
            {
                key.SetValue("ProgramFilesDir", ProgramFiles);
                key.SetValue("ProgramW6432Dir", ProgramFiles);
                key.SetValue("ProgramFilesDir (x86)", ProgramFilesX86);
                key.SetValue("CommonFilesDir", Path.Combine(ProgramFiles, "Common Files"));
                key.CreateSubKey("Run")?.Dispose();
                key.CreateSubKey("RunOnce")?.Dispose();
                key.CreateSubKey("Uninstall")?.Dispose();
            }

            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager")?.Dispose();

            if (r.DotNetRelease > 0)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    key.SetValue("Release", r.DotNetRelease, RegistryValueKind.DWord);
                    key.SetValue("Version", r.DotNetVersion);
                    key.SetValue("Install", 1, RegistryValueKind.DWord);
                }
            }

            // The Windows Media features (none of the releases here is an "N" edition without them).
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\WindowsFeatures\WindowsMediaVersion"))
            {
                key.SetValue("Version", "12.0.22621.1");
            }

            // What the firmware says about the machine, as Windows records it: this machine's.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
            {
                key.SetValue("SystemManufacturer", ReadFirstLine("/sys/class/dmi/id/sys_vendor") ?? "");
                key.SetValue("SystemProductName", ReadFirstLine("/sys/class/dmi/id/product_name") ?? "");
            }
        }

        private static string ReadFirstLine(string path)
        {
            try
            {
                return File.ReadLines(path).FirstOrDefault()?.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Appends a command the stand-in was asked to run, with its whole exit code, to
        /// commands.log: "TIME PROGRAM ARGUMENTS => EXITCODE".
        /// </summary>
        public static void RecordCommand(string program, IEnumerable<string> args, int exitCode)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + " " + program + " " +
                          string.Join(" ", args.Select(QuoteIfNeeded)) + " => " + exitCode.ToString(CultureInfo.InvariantCulture);
            AppendLine("commands.log", line);
        }

        public static string QuoteIfNeeded(string arg)
        {
            return arg.Length == 0 || arg.IndexOfAny(new[] { ' ', '\t' }) >= 0 ? "\"" + arg + "\"" : arg;
        }

        public static void AppendLine(string relative, string line)
        {
            string path = PathOf(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = OpenLocked(path, FileMode.Append))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.WriteLine(line);
            }
        }

        /// <summary>Opens a file for writing, waiting while another stand-in process has it open.</summary>
        public static FileStream OpenLocked(string path, FileMode mode)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(path, mode, FileAccess.Write, FileShare.Read);
                }
                catch (IOException) when (attempt < 100)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// A path as the programs of this Windows write it (backslashes), as a Linux path:
        /// backslashes become slashes; "C:\..." is drive C of this Windows (State.DriveC);
        /// "\??\" and "\\?\" prefixes are dropped; a relative path is relative to the current
        /// folder.
        /// </summary>
        public static string HostPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            string p = path.Trim();
            if (p.StartsWith(@"\??\", StringComparison.Ordinal) || p.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                p = p.Substring(4);
            }

            if (p.Length >= 2 && char.IsLetter(p[0]) && p[1] == ':')
            {
                string drive = char.ToUpperInvariant(p[0]) == 'C' ? DriveC : PathOf(char.ToUpperInvariant(p[0]).ToString());
                p = drive + "/" + p.Substring(2).TrimStart('\\', '/');
            }

            p = p.Replace('\\', '/');
            while (p.Contains("//"))
            {
                p = p.Replace("//", "/");
            }

            return Path.GetFullPath(p);
        }

        #region Registry

        /// <summary>
        /// Opens a key named as Windows names it ("HKLM\Software\..." or
        /// "HKEY_LOCAL_MACHINE\Software\..."); null when it does not exist and create is false.
        /// </summary>
        public static RegistryKey OpenKey(string fullName, bool create)
        {
            string rootName, subKey;
            SplitKey(fullName, out rootName, out subKey);
            RegistryKey root = Root(rootName);
            if (subKey.Length == 0)
            {
                return root;
            }

            return create ? root.CreateSubKey(subKey) : root.OpenSubKey(subKey, true);
        }

        public static bool KeyExists(string fullName)
        {
            using (RegistryKey key = OpenKey(fullName, false))
            {
                return key != null;
            }
        }

        public static void SplitKey(string fullName, out string root, out string subKey)
        {
            string name = fullName.Replace('/', '\\').Trim('\\');
            int slash = name.IndexOf('\\');
            root = slash < 0 ? name : name.Substring(0, slash);
            subKey = slash < 0 ? "" : name.Substring(slash + 1);
        }

        public static RegistryKey Root(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKU":
                case "HKEY_USERS":
                    return Registry.Users;
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                default:
                    throw new ArgumentException("Unknown registry root: " + name);
            }
        }

        #endregion

        #region Files

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        /// <summary>Writes a shell script with execute permission (a program of this Windows).</summary>
        public static void WriteScript(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.Replace("\r\n", "\n"), new UTF8Encoding(false));
            chmod(path, Convert.ToUInt32("755", 8));
        }

        /// <summary>"key=value" lines of a record file into a list of pairs, in order.</summary>
        public static List<KeyValuePair<string, string>> ReadRecord(string path)
        {
            List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    pairs.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1)));
                }
            }

            return pairs;
        }

        public static string Get(this List<KeyValuePair<string, string>> record, string key)
        {
            foreach (KeyValuePair<string, string> pair in record)
            {
                if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }

            return null;
        }

        public static IEnumerable<string> All(this List<KeyValuePair<string, string>> record, string key)
        {
            return record.Where(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value);
        }

        public static void WriteRecord(string path, IEnumerable<KeyValuePair<string, string>> record)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllLines(temp, record.Select(p => p.Key + "=" + p.Value), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temp, path);
        }

        #endregion
    }
}
