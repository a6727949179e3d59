// Stand-in for Windows Installer (msiexec.exe and the engine behind it): installs, reinstalls,
// patches and removes the stand-in's packages, keeps the record of installed products that
// ../native/libmsi.so answers from (<state>/msi/products/<ProductCode>.txt), and writes the
// verbose log (/lv, /l*v, /l*vx) in the form of Windows Installer's.
//
// A package is a text file of "Key=Value" lines (see ../README.md): ProductCode, UpgradeCode,
// ProductVersion, ProductName, Manufacturer, Platform; Property=NAME=default and
// Directory=NAME=default; what installing it leaves behind (Registry=, File=, Service=,
// Component=); ExitCode= (3010: success, restart needed), FailWith= (the installation fails with
// that Windows Installer code), FailError=/FailAction= (what its log then names),
// FailRemoveWith=, ToolExit= (exit code of the programs it installs as File=...|tool). Values
// may name properties in brackets, as Windows Installer's formatted text does: [INSTALLDIR].
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Obrotro.WindowsStandIn
{
    internal static class Msiexec
    {
        private const int ErrorInstallFailure = 1603;
        private const int ErrorUnknownProduct = 1605;
        private const int ErrorInstallAlreadyRunning = 1618;
        private const int ErrorPackageOpenFailed = 1619;
        private const int ErrorPackageInvalid = 1620;
        private const int ErrorInvalidCommandLine = 1639;
        private const int ErrorPatchTargetNotFound = 1642;

        private const string UninstallKey = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string Uninstall32Key = @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        private static string ProductsDir => State.PathOf("msi/products");

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int flock(int fd, int operation);

        private const int LOCK_EX = 2, LOCK_NB = 4;

        private static string RecordPath(string productCode) => Path.Combine(ProductsDir, productCode.ToUpperInvariant() + ".txt");

        public static int Run(string[] args)
        {
            string action = null, target = null, logPath = null, productFilter = null;
            bool logAppend = false;
            var properties = new List<KeyValuePair<string, string>>();

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if ((a.StartsWith("/", StringComparison.Ordinal) || a.StartsWith("-", StringComparison.Ordinal)) && !a.Contains("="))
                {
                    string option = a.Substring(1).ToLowerInvariant();
                    Func<string> next = () => i + 1 < args.Length ? args[++i] : null;
                    if (option == "i" || option == "package")
                    {
                        action = "install";
                        target = next();
                    }
                    else if (option == "x" || option == "uninstall")
                    {
                        action = "remove";
                        target = next();
                    }
                    else if (option == "p")
                    {
                        action = "patch";
                        target = next();
                    }
                    else if (option == "update")
                    {
                        action = "patch";
                        target = next();
                    }
                    else if (option == "product")
                    {
                        productFilter = next();
                    }
                    else if (option.StartsWith("f", StringComparison.Ordinal))
                    {
                        action = "install";
                        target = next();
                        properties.Add(new KeyValuePair<string, string>("REINSTALL", "ALL"));
                    }
                    else if (option.StartsWith("l", StringComparison.Ordinal))
                    {
                        logAppend = option.Contains("+");
                        logPath = next();
                    }
                    else if (option == "quiet" || option == "passive" || option.StartsWith("q", StringComparison.Ordinal) ||
                             option == "norestart" || option == "promptrestart" || option == "forcerestart")
                    {
                        // There is no user interface and no restart here either way.
                    }
                    else
                    {
                        return Usage();
                    }
                }
                else if (a.Contains("="))
                {
                    int eq = a.IndexOf('=');
                    properties.Add(new KeyValuePair<string, string>(a.Substring(0, eq).Trim(), a.Substring(eq + 1)));
                }
                else
                {
                    return Usage();
                }
            }

            if (action == null || string.IsNullOrEmpty(target))
            {
                return Usage();
            }

            // Windows Installer runs one installation at a time: an flock on the state's
            // msi/engine.lock, held while this installation runs.
            using (FileStream engineLock = new FileStream(State.PathOf("msi/engine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                if (flock(engineLock.SafeFileHandle.DangerousGetHandle().ToInt32(), LOCK_EX | LOCK_NB) != 0)
                {
                    Console.Error.WriteLine("Another installation is already in progress. Complete that installation before proceeding with this install.");
                    return ErrorInstallAlreadyRunning;
                }

                using (MsiLog log = new MsiLog(logPath, logAppend, args))
                {
                    int rc;
                    switch (action)
                    {
                        case "install":
                            rc = Install(target, properties, log);
                            break;
                        case "remove":
                            rc = Remove(target, properties, log);
                            break;
                        default:
                            rc = Patch(target, properties, productFilter, log);
                            break;
                    }

                    log.EngineReturn(rc);
                    return rc;
                }
            }
        }

        private static int Usage()
        {
            Console.Error.WriteLine("Windows (R) Installer. (stand-in)");
            Console.Error.WriteLine("msiexec /Option <Required Parameter> [Optional Parameter]");
            Console.Error.WriteLine("Install Options: </package | /i> <Product.msi>  </uninstall | /x> <Product.msi | ProductCode>");
            Console.Error.WriteLine("                 /p <Patch.msp>  /update <Update1.msp>[;Update2.msp]");
            Console.Error.WriteLine("Display Options: /quiet /passive /q[n|b|r|f]   Restart Options: /norestart");
            Console.Error.WriteLine("Logging Options: /l[i|w|e|a|r|u|c|m|o|p|v|x|+|!|*] <LogFile>");
            return ErrorInvalidCommandLine;
        }

        public static bool IsGuid(string s)
        {
            return s != null && Regex.IsMatch(s.Trim(), @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$");
        }

        public static List<KeyValuePair<string, string>> ReadProduct(string productCode)
        {
            string path = RecordPath(productCode);
            return File.Exists(path) ? State.ReadRecord(path) : null;
        }

        /// <summary>The installed products with this upgrade code: product code and version.</summary>
        private static List<KeyValuePair<string, string>> RelatedProducts(string upgradeCode)
        {
            var related = new List<KeyValuePair<string, string>>();
            if (!Directory.Exists(ProductsDir))
            {
                return related;
            }

            foreach (string path in Directory.GetFiles(ProductsDir, "*.txt").OrderBy(p => p, StringComparer.Ordinal))
            {
                var record = State.ReadRecord(path);
                if (string.Equals(record.Get("UpgradeCode"), upgradeCode, StringComparison.OrdinalIgnoreCase))
                {
                    related.Add(new KeyValuePair<string, string>(record.Get("ProductCode"), record.Get("ProductVersion")));
                }
            }

            return related;
        }

        private static Version ParseVersion(string text)
        {
            Version v;
            string[] parts = (text ?? "").Split('.');
            return Version.TryParse(string.Join(".", parts.Take(4)) + (parts.Length == 1 ? ".0" : ""), out v) ? v : new Version(0, 0);
        }

        #region Properties and formatted text

        private static Dictionary<string, string> StandardProperties()
        {
            string programFiles = State.ProgramFiles + "\\";
            string programFilesX86 = State.ProgramFilesX86 + "\\";
            string windows = Path.Combine(State.DriveC, "Windows") + "\\";
            // ALLUSERS is always 1 here, ahead of the package's and the command line's properties,
            // so an installation is per-machine unless one of those sets it otherwise. Windows
            // Installer leaves it unset by default, which means a per-user installation.
            // MsiNTProductType is only ever 1 or 3 here, never the 2 that Windows Installer gives
            // on a domain controller.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "ProgramFiles64Folder", programFiles },
                { "ProgramFilesFolder", State.Is64Bit ? programFilesX86 : programFiles },
                { "CommonFiles64Folder", programFiles + "Common Files\\" },
                { "CommonFilesFolder", (State.Is64Bit ? programFilesX86 : programFiles) + "Common Files\\" },
                { "CommonAppDataFolder", Path.Combine(State.DriveC, "ProgramData") + "\\" },
                { "WindowsFolder", windows },
                { "SystemFolder", windows + (State.Is64Bit ? "SysWOW64\\" : "System32\\") },
                { "System64Folder", windows + "System32\\" },
                { "TempFolder", Path.Combine(State.DriveC, "Windows", "Temp") + "\\" },
                { "WindowsVolume", State.DriveC + "\\" },
                { "VersionNT", (State.Release.Major * 100 + State.Release.Minor).ToString(CultureInfo.InvariantCulture) },
                { "VersionNT64", State.Is64Bit ? (State.Release.Major * 100 + State.Release.Minor).ToString(CultureInfo.InvariantCulture) : "" },
                { "WindowsBuild", State.Release.Build.ToString(CultureInfo.InvariantCulture) },
                { "MsiNTProductType", State.Release.IsServer ? "3" : "1" },
                { "ALLUSERS", "1" },
            };
        }

        /// <summary>
        /// The properties of an installation: the standard ones, the package's defaults
        /// (Property=, Directory=), the summary properties, then the command line's. Directory
        /// properties end with a backslash and are full paths, resolved as Windows Installer resolves
        /// them: a drive one is the folder on this Windows's drive ("C:\Apps" is <state>/C/Apps), what
        /// is written and recorded; a relative one is taken from the current folder.
        /// </summary>
        private static Dictionary<string, string> BuildProperties(List<KeyValuePair<string, string>> package, List<KeyValuePair<string, string>> commandLine)
        {
            var props = StandardProperties();
            var directories = new HashSet<string>(StringComparer.Ordinal) { "INSTALLDIR", "INSTALLLOCATION", "TARGETDIR" };
            foreach (string summary in new[] { "ProductCode", "UpgradeCode", "ProductVersion", "ProductName", "Manufacturer", "ProductLanguage" })
            {
                string value = package.Get(summary);
                if (value != null)
                {
                    props[summary] = value;
                }
            }

            foreach (string line in package.All("Property").Concat(package.All("Directory")))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    props[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }

            foreach (string line in package.All("Directory"))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    directories.Add(line.Substring(0, eq));
                }
            }

            foreach (var pair in commandLine)
            {
                props[pair.Key] = pair.Value;
            }

            // Directory defaults may name other properties ("[ProgramFiles64Folder]Obrotro\").
            foreach (string name in directories.ToList())
            {
                string value;
                if (!props.TryGetValue(name, out value) || string.IsNullOrEmpty(value))
                {
                    continue;
                }

                value = Format(value, props);
                if (value.Length > 1 && value[1] == ':')
                {
                    value = State.HostPath(value).TrimEnd('/');
                }
                else if (!Path.IsPathRooted(value.Replace('\\', '/')))
                {
                    value = Path.Combine(Directory.GetCurrentDirectory(), value);
                }

                props[name] = value.EndsWith("\\", StringComparison.Ordinal) || value.EndsWith("/", StringComparison.Ordinal) ? value : value + "\\";
            }

            return props;
        }

        /// <summary>Windows Installer formatted text: [NAME] is the property's value ("" when unset).</summary>
        private static string Format(string text, Dictionary<string, string> props)
        {
            if (text == null)
            {
                return null;
            }

            // Only [NAME] is expanded, and an unset name gives "". Other forms of Windows
            // Installer's formatted text, such as [%VAR], [#FileKey], [$Component], [\[] and [~],
            // do not match the pattern and stay as literal text.
            return Regex.Replace(text, @"\[([A-Za-z_][A-Za-z0-9_.]*)\]", m =>
            {
                string value;
                return props.TryGetValue(m.Groups[1].Value, out value) ? value : "";
            });
        }

        #endregion

        #region Install

        private static int Install(string target, List<KeyValuePair<string, string>> commandLine, MsiLog log)
        {
            // msiexec /i {ProductCode}: the installed product again (reinstall or, with
            // REMOVE=ALL, removal).
            if (IsGuid(target))
            {
                var installed = ReadProduct(target.Trim());
                if (installed == null)
                {
                    log.Line("Note: 1: 1708");
                    log.Line("Product: " + target + " -- This action is only valid for products that are currently installed.");
                    return ErrorUnknownProduct;
                }

                // Only REMOVE=ALL leads to removal. A list of features, which Windows Installer
                // would remove one by one, falls through to a reinstall from the cached package
                // here.
                if (commandLine.Any(p => p.Key == "REMOVE" && string.Equals(p.Value, "ALL", StringComparison.OrdinalIgnoreCase)))
                {
                    return Remove(target, commandLine, log);
                }

                string cached = installed.Get("LocalPackage");
                if (cached == null || !File.Exists(cached))
                {
                    return ErrorPackageOpenFailed;
                }

                return InstallPackage(cached, State.ReadRecord(cached), commandLine, log);
            }

            string path = State.HostPath(target);
            log.Client("Original package ==> " + path);
            if (!File.Exists(path))
            {
                log.Line("Note: 1: 2203 2: " + target + " 3: -2147287038");
                log.Line("Product: " + target + " -- Error 1619. This installation package could not be opened. Verify that the package exists and that you can access it.");
                Console.Error.WriteLine("This installation package could not be opened. Verify that the package exists and that you can access it: {0}", target);
                return ErrorPackageOpenFailed;
            }

            var package = State.ReadRecord(path);
            if (package.Get("ProductCode") == null)
            {
                log.Line("Note: 1: 2203 2: " + target + " 3: -2147286960");
                log.Line("Product: " + target + " -- Error 1620. This installation package could not be opened. Contact the application vendor to verify that this is a valid Windows Installer package.");
                return ErrorPackageInvalid;
            }

            return InstallPackage(path, package, commandLine, log);
        }

        private static int InstallPackage(string path, List<KeyValuePair<string, string>> package, List<KeyValuePair<string, string>> commandLine, MsiLog log)
        {
            string productCode = package.Get("ProductCode").Trim().ToUpperInvariant();
            string upgradeCode = (package.Get("UpgradeCode") ?? "").Trim().ToUpperInvariant();
            string productName = package.Get("ProductName") ?? Path.GetFileNameWithoutExtension(path);
            string version = package.Get("ProductVersion") ?? "1.0.0";
            var props = BuildProperties(package, commandLine);

            log.Line("Original package ==> " + path);
            log.Line("Package we're running from ==> " + path);
            log.ActionStart("INSTALL");
            log.ActionStart("LaunchConditions");
            log.ActionEnd("LaunchConditions", 1);

            // Windows Installer's own refusals come before the package's.
            log.ActionStart("FindRelatedProducts");
            var older = new List<string>();
            // Every installed product with the same UpgradeCode and another ProductCode is found,
            // and is removed unless it is newer. Windows Installer finds only the products that
            // the package's Upgrade table rows describe.
            foreach (var related in RelatedProducts(upgradeCode))
            {
                if (string.Equals(related.Key, productCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int cmp = ParseVersion(related.Value).CompareTo(ParseVersion(version));
                if (cmp > 0)
                {
                    log.Line("FindRelatedProducts: Found application: " + related.Key);
                    log.Line("Product: " + productName + " -- Error 1638. A newer version of " + productName + " (" + related.Value + ") is already installed.");
                    log.ActionEnd("FindRelatedProducts", 3);
                    log.ActionEnd("INSTALL", 3);
                    log.Properties(props);
                    log.Finished(productName, version, props, ErrorInstallFailure, false);
                    return ErrorInstallFailure;
                }

                log.Line("FindRelatedProducts: Found application: " + related.Key);
                older.Add(related.Key);
            }

            log.ActionEnd("FindRelatedProducts", 1);

            string failWith = package.Get("FailWith");
            int failCode;
            if (!string.IsNullOrEmpty(failWith) && int.TryParse(failWith, out failCode) && failCode != 0)
            {
                string action = package.Get("FailAction") ?? "InstallFinalize";
                string error = package.Get("FailError") ?? failCode.ToString(CultureInfo.InvariantCulture);
                log.ActionStart(action);
                log.Line("Note: 1: " + error + " 2: " + action);
                log.Line("Product: " + productName + " -- Error " + error + ". " + ErrorText(error, action));
                log.Raw("Error " + error + ". " + ErrorText(error, action));
                log.ActionEnd(action, 3);
                log.ActionEnd("INSTALL", 3);
                log.Properties(props);
                log.Line("Product: " + productName + " -- Installation failed.");
                log.Finished(productName, version, props, failCode, false);
                Console.Error.WriteLine("{0}: installation failed with {1}.", productName, failCode);
                return failCode;
            }

            bool maintenance = ReadProduct(productCode) != null;
            if (older.Count > 0)
            {
                log.ActionStart("RemoveExistingProducts");
                foreach (string code in older)
                {
                    log.Line("Executing op: ProductUnregister(UpgradingProductCode=" + productCode + ")");
                    UndoProduct(code, log);
                }

                log.ActionEnd("RemoveExistingProducts", 1);
            }

            var record = new List<KeyValuePair<string, string>>();
            // Any package carrying an installed ProductCode is reinstalled over it here, even
            // without REINSTALL. Windows Installer refuses a different package for an installed
            // product code with 1638 unless REINSTALL is given.
            if (maintenance)
            {
                // A reinstall: what the product had is put back as the package says.
                UndoProduct(productCode, log);
            }

            Apply(productCode, package, props, record, log);

            // The package is cached, as Windows Installer keeps its copy in C:\Windows\Installer.
            string cachedPackage = Path.Combine(State.DriveC, "Windows", "Installer", productCode + ".msi");
            // The cached copy is named after the product code, where Windows Installer gives its
            // copy in C:\Windows\Installer a random name.
            if (!string.Equals(Path.GetFullPath(path), cachedPackage, StringComparison.Ordinal))
            {
                File.Copy(path, cachedPackage, true);
            }

            string installLocation = props.ContainsKey("ARPINSTALLLOCATION") ? props["ARPINSTALLLOCATION"]
                : props.ContainsKey("INSTALLDIR") ? props["INSTALLDIR"]
                : props.ContainsKey("INSTALLLOCATION") ? props["INSTALLLOCATION"] : "";
            var header = new List<KeyValuePair<string, string>>
            {
                Pair("ProductCode", productCode),
                Pair("UpgradeCode", upgradeCode),
                Pair("ProductVersion", version),
                Pair("ProductName", productName),
                Pair("Manufacturer", package.Get("Manufacturer") ?? ""),
                Pair("ProductLanguage", package.Get("ProductLanguage") ?? "1033"),
                Pair("PackageName", Path.GetFileName(path)),
                Pair("LocalPackage", cachedPackage),
                Pair("InstallSource", Path.GetDirectoryName(Path.GetFullPath(path)) + "/"),
                Pair("InstallLocation", installLocation),
                Pair("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
                Pair("ToolExit", package.Get("ToolExit") ?? "0"),
                Pair("FailRemoveWith", package.Get("FailRemoveWith") ?? ""),
            };
            foreach (var p in props.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                header.Add(Pair("Property", p.Key + "=" + p.Value));
            }

            header.AddRange(record);
            State.WriteRecord(RecordPath(productCode), header);

            int exitCode = 0;
            int.TryParse(package.Get("ExitCode") ?? "0", out exitCode);
            if (exitCode == 3010)
            {
                // A file in use is replaced at the next start: Windows keeps it as a pending rename.
                string pending = (installLocation.Length > 0 ? installLocation : props["ProgramFiles64Folder"]) + Path.GetFileNameWithoutExtension(path) + ".pending";
                AddPendingFileRename(pending);
                log.Line("Product: " + productName + ". Restart required. The installation or update for the product required a restart for all changes to take effect. The restart was deferred to a later time.");
            }

            log.ActionStart("InstallFinalize");
            log.ActionEnd("InstallFinalize", 1);
            log.ActionEnd("INSTALL", 1);
            log.Properties(props);
            log.Line("Product: " + productName + " -- " + (maintenance ? "Configuration completed successfully." : "Installation completed successfully."));
            log.Finished(productName, version, props, exitCode, maintenance);
            return exitCode;
        }

        private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);

        private static string ErrorText(string error, string action)
        {
            switch (error)
            {
                case "1603": return "Fatal error during installation.";
                case "1722": return "There is a problem with this Windows Installer package. A program run as part of the setup did not finish as expected. Contact your support personnel or package vendor.  Action " + action + ", location: , command: ";
                case "1920": return "Service failed to start. Verify that you have sufficient privileges to start system services.";
                case "1925": return "You do not have sufficient privileges to complete this installation for all users of the machine.  Log on as administrator and then retry this installation.";
                default: return "The installation failed (the stand-in package was told to fail: FailWith).";
            }
        }

        /// <summary>Carries out what the package leaves behind, noting it in the record for removal.</summary>
        private static void Apply(string productCode, List<KeyValuePair<string, string>> package, Dictionary<string, string> props,
                                  List<KeyValuePair<string, string>> record, MsiLog log)
        {
            bool is32BitOn64 = State.Is64Bit && string.Equals(package.Get("Platform"), "x86", StringComparison.OrdinalIgnoreCase);

            log.ActionStart("CreateFolders");
            log.ActionStart("InstallFiles");
            foreach (string line in package.All("File"))
            {
                string[] f = line.Split('|');
                string windowsPath = Format(f[0], props);
                string kind = f.Length > 1 ? f[1].Trim().ToLowerInvariant() : "file";
                string path = State.HostPath(windowsPath);
                foreach (string created in CreateFolders(kind == "dir" ? path : Path.GetDirectoryName(path)))
                {
                    record.Add(Pair("Created", "Dir|" + created));
                }

                if (kind == "dir")
                {
                    continue;
                }

                if (kind == "tool")
                {
                    State.WriteScript(path,
                        "#!/bin/sh\n" +
                        "# Stand-in for " + Path.GetFileName(windowsPath) + ", a program that the stand-in package \"" + package.Get("ProductName") + "\"\n" +
                        "# (" + productCode + ") installed: it records how it was run in the state's tools.log and\n" +
                        "# exits with the package's ToolExit (see stubs/Windows/README.md).\n" +
                        "exec winhost tool '" + productCode + "' \"$0\" \"$@\"\n");
                }
                else if (kind == "uninstaller")
                {
                    State.WriteScript(path,
                        "#!/bin/sh\n" +
                        "# Stand-in for " + Path.GetFileName(windowsPath) + ", the uninstaller that the stand-in package \"" + package.Get("ProductName") + "\"\n" +
                        "# (" + productCode + ") installed: whatever its arguments, it removes that product through\n" +
                        "# Windows Installer (see stubs/Windows/README.md).\n" +
                        "exec msiexec /x '" + productCode + "' /qn\n");
                }
                else
                {
                    File.WriteAllText(path, f.Length > 2 ? Format(f[2], props) : "");
                }

                log.Line("Executing op: FileCopy(SourceName=" + Path.GetFileName(path) + ",DestName=" + windowsPath + ")");
                record.Add(Pair("Created", "File|" + path));
            }

            log.ActionEnd("InstallFiles", 1);
            log.ActionEnd("CreateFolders", 1);

            log.ActionStart("WriteRegistryValues");
            foreach (string line in package.All("Registry"))
            {
                string[] r = line.Split('|');
                string key = Format(r[0], props);
                string name = r.Length > 1 ? Format(r[1], props) : "";
                string type = r.Length > 2 ? r[2].Trim().ToUpperInvariant() : "REG_SZ";
                string data = r.Length > 3 ? string.Join("|", r.Skip(3)) : "";
                foreach (string created in CreateKeys(key))
                {
                    record.Add(Pair("Created", "Key|" + created));
                }

                if (type == "KEY")
                {
                    continue;
                }

                using (RegistryKey k = State.OpenKey(key, true))
                {
                    switch (type)
                    {
                        case "REG_DWORD":
                            k.SetValue(name, ParseNumber(Format(data, props)), RegistryValueKind.DWord);
                            break;
                        case "REG_QWORD":
                            k.SetValue(name, long.Parse(Format(data, props).TrimStart('#'), CultureInfo.InvariantCulture), RegistryValueKind.QWord);
                            break;
                        case "REG_MULTI_SZ":
                            k.SetValue(name, data.Split(new[] { "[~]" }, StringSplitOptions.RemoveEmptyEntries).Select(s => Format(s, props)).ToArray(), RegistryValueKind.MultiString);
                            break;
                        case "REG_EXPAND_SZ":
                            k.SetValue(name, Format(data, props), RegistryValueKind.ExpandString);
                            break;
                        default:
                            k.SetValue(name, Format(data, props), RegistryValueKind.String);
                            break;
                    }
                }

                log.Line("Executing op: RegAddValue(Key=" + key + ",Name=" + name + ",Value=" + Format(data, props) + ",)");
                record.Add(Pair("Created", "Value|" + key + "|" + name));
            }

            // Windows Installer's Add/Remove Programs entry for the product.
            string arpKey = (is32BitOn64 ? Uninstall32Key : UninstallKey) + "\\" + productCode;
            using (RegistryKey k = State.OpenKey(arpKey, true))
            {
                Version v = ParseVersion(props["ProductVersion"]);
                k.SetValue("DisplayName", props["ProductName"]);
                k.SetValue("DisplayVersion", props["ProductVersion"]);
                k.SetValue("Publisher", props.ContainsKey("Manufacturer") ? props["Manufacturer"] : "");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                k.SetValue("InstallLocation", props.ContainsKey("INSTALLDIR") ? props["INSTALLDIR"] : props.ContainsKey("INSTALLLOCATION") ? props["INSTALLLOCATION"] : "");
                k.SetValue("UninstallString", "MsiExec.exe /X" + productCode);
                k.SetValue("ModifyPath", "MsiExec.exe /I" + productCode);
                k.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
                // Language is always 1033, whatever the package's ProductLanguage, which Windows
                // Installer writes here instead.
                k.SetValue("Language", 1033, RegistryValueKind.DWord);
                k.SetValue("VersionMajor", v.Major, RegistryValueKind.DWord);
                k.SetValue("VersionMinor", v.Minor, RegistryValueKind.DWord);
                k.SetValue("Version", (v.Major << 24) | (v.Minor << 16) | Math.Max(0, v.Build), RegistryValueKind.DWord);
                if (props.ContainsKey("ARPSYSTEMCOMPONENT") && props["ARPSYSTEMCOMPONENT"] == "1")
                {
                    k.SetValue("SystemComponent", 1, RegistryValueKind.DWord);
                }
            }

            record.Add(Pair("Created", "Tree|" + arpKey));
            log.ActionEnd("WriteRegistryValues", 1);

            log.ActionStart("InstallServices");
            foreach (string line in package.All("Service"))
            {
                string[] s = line.Split('|');
                string name = Format(s[0], props);
                if (Services.Find(name) != null)
                {
                    continue;
                }

                int startType;
                bool delayed;
                if (!Services.ParseStartType(s.Length > 1 ? s[1] : "auto", out startType, out delayed))
                {
                    startType = 2;
                }

                Services.Save(new Service
                {
                    Name = name,
                    DisplayName = s.Length > 2 && s[2].Length > 0 ? Format(s[2], props) : name,
                    StartType = startType,
                    Delayed = delayed,
                    State = 1,
                    DependsOn = s.Length > 3 ? s[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList() : new List<string>(),
                    BinaryPath = s.Length > 4 ? Format(s[4], props) : "",
                    Product = productCode,
                });
                log.Line("Executing op: ServiceInstall(Name=" + name + ",StartType=" + startType + ")");
                record.Add(Pair("Created", "Service|" + name));
            }

            log.ActionEnd("InstallServices", 1);

            log.ActionStart("StartServices");
            foreach (string line in package.All("Service"))
            {
                Service service = Services.Find(Format(line.Split('|')[0], props));
                // Every auto-start service of the package that is not already running is started.
                // Windows Installer starts only the services that its ServiceControl table names
                // with a start event.
                if (service != null && service.StartType == 2 && service.State != 4)
                {
                    Services.Start(service);
                    log.Line("Executing op: ServiceControl(Name=" + service.Name + ",Action=1)");
                }
            }

            log.ActionEnd("StartServices", 1);

            foreach (string line in package.All("Component"))
            {
                string[] c = line.Split('|');
                record.Add(Pair("Component", c[0].Trim().ToUpperInvariant() + "|" + (c.Length > 1 ? Format(c[1], props) : "")));
            }
        }

        private static int ParseNumber(string text)
        {
            string t = text.Trim().TrimStart('#');
            return t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? int.Parse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : int.Parse(t, CultureInfo.InvariantCulture);
        }

        /// <summary>Creates a folder and the missing ones above it; returns those created, outermost first.</summary>
        private static List<string> CreateFolders(string path)
        {
            var created = new List<string>();
            for (string p = path; !string.IsNullOrEmpty(p) && !Directory.Exists(p); p = Path.GetDirectoryName(p))
            {
                created.Insert(0, p);
            }

            Directory.CreateDirectory(path);
            return created;
        }

        /// <summary>Creates a key and the missing ones above it; returns those created, outermost first.</summary>
        private static List<string> CreateKeys(string fullName)
        {
            var created = new List<string>();
            string root, sub;
            State.SplitKey(fullName, out root, out sub);
            string[] parts = sub.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string path = root;
            foreach (string part in parts)
            {
                path += "\\" + part;
                if (!State.KeyExists(path))
                {
                    created.Add(path);
                }
            }

            State.OpenKey(fullName, true)?.Dispose();
            return created;
        }

        private static void AddPendingFileRename(string windowsPath)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                var list = ((k.GetValue("PendingFileRenameOperations") as string[]) ?? new string[0]).ToList();
                list.Add(@"\??\" + windowsPath);
                list.Add("");
                k.SetValue("PendingFileRenameOperations", list.ToArray(), RegistryValueKind.MultiString);
            }
        }

        #endregion

        #region Remove

        private static int Remove(string target, List<KeyValuePair<string, string>> commandLine, MsiLog log)
        {
            string productCode = target.Trim();
            if (!IsGuid(productCode))
            {
                string path = State.HostPath(target);
                log.Client("Original package ==> " + path);
                if (!File.Exists(path))
                {
                    log.Line("Note: 1: 2203 2: " + target + " 3: -2147287038");
                    return ErrorPackageOpenFailed;
                }

                productCode = State.ReadRecord(path).Get("ProductCode") ?? "";
            }

            var record = ReadProduct(productCode);
            if (record == null)
            {
                log.Line("Note: 1: 1708");
                log.Line("Product: " + productCode + " -- This action is only valid for products that are currently installed.");
                Console.Error.WriteLine("This action is only valid for products that are currently installed.");
                return ErrorUnknownProduct;
            }

            string productName = record.Get("ProductName");
            string version = record.Get("ProductVersion");
            var props = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in record.All("Property"))
            {
                int eq = line.IndexOf('=');
                props[line.Substring(0, eq)] = line.Substring(eq + 1);
            }

            foreach (var p in commandLine)
            {
                props[p.Key] = p.Value;
            }

            props["REMOVE"] = "ALL";
            log.Line("Package we're running from ==> " + record.Get("LocalPackage"));
            log.ActionStart("INSTALL");

            int failCode;
            if (int.TryParse(record.Get("FailRemoveWith") ?? "", out failCode) && failCode != 0)
            {
                log.ActionStart("InstallFinalize");
                log.Line("Product: " + productName + " -- Error " + failCode + ". " + ErrorText(failCode.ToString(CultureInfo.InvariantCulture), "InstallFinalize"));
                log.ActionEnd("InstallFinalize", 3);
                log.ActionEnd("INSTALL", 3);
                log.Properties(props);
                log.Line("Product: " + productName + " -- Removal failed.");
                log.Removed(productName, version, props, failCode);
                return failCode;
            }

            UndoProduct(productCode, log);
            log.ActionStart("InstallFinalize");
            log.ActionEnd("InstallFinalize", 1);
            log.ActionEnd("INSTALL", 1);
            log.Properties(props);
            log.Line("Product: " + productName + " -- Removal completed successfully.");
            log.Removed(productName, version, props, 0);
            return 0;
        }

        /// <summary>Takes away what an installed product left behind and its record.</summary>
        private static void UndoProduct(string productCode, MsiLog log)
        {
            var record = ReadProduct(productCode);
            if (record == null)
            {
                return;
            }

            var created = record.All("Created").ToList();
            log.ActionStart("StopServices");
            foreach (string name in created.Where(c => c.StartsWith("Service|", StringComparison.Ordinal)).Select(c => c.Substring(8)))
            {
                Service service = Services.Find(name);
                if (service != null)
                {
                    if (service.State == 4)
                    {
                        Services.Stop(service, true);
                    }

                    Services.Delete(service.Name);
                    log.Line("Executing op: ServiceRemove(Name=" + name + ")");
                }
            }

            log.ActionEnd("StopServices", 1);
            log.ActionStart("RemoveRegistryValues");
            foreach (string c in Enumerable.Reverse(created))
            {
                string[] parts = c.Split('|');
                try
                {
                    switch (parts[0])
                    {
                        case "Value":
                            using (RegistryKey k = State.OpenKey(parts[1], false))
                            {
                                k?.DeleteValue(parts.Length > 2 ? parts[2] : "", false);
                            }

                            break;
                        case "Key":
                            using (RegistryKey k = State.OpenKey(parts[1], false))
                            {
                                if (k == null || k.ValueCount > 0 || k.SubKeyCount > 0)
                                {
                                    break;
                                }
                            }

                            DeleteKey(parts[1], false);
                            break;
                        case "Tree":
                            DeleteKey(parts[1], true);
                            break;
                        case "File":
                            if (File.Exists(parts[1]))
                            {
                                File.Delete(parts[1]);
                            }

                            break;
                        case "Dir":
                            if (Directory.Exists(parts[1]) && !Directory.EnumerateFileSystemEntries(parts[1]).Any())
                            {
                                Directory.Delete(parts[1]);
                            }

                            break;
                    }
                }
                catch (Exception e)
                {
                    log.Line("Note: could not remove " + c + ": " + e.Message);
                }
            }

            log.ActionEnd("RemoveRegistryValues", 1);
            File.Delete(RecordPath(productCode));
            string cached = record.Get("LocalPackage");
            if (cached != null && File.Exists(cached))
            {
                File.Delete(cached);
            }
        }

        private static void DeleteKey(string fullName, bool tree)
        {
            string root, sub;
            State.SplitKey(fullName, out root, out sub);
            int slash = sub.LastIndexOf('\\');
            string parentName = slash < 0 ? root : root + "\\" + sub.Substring(0, slash);
            string leaf = slash < 0 ? sub : sub.Substring(slash + 1);
            using (RegistryKey parent = State.OpenKey(parentName, false))
            {
                if (parent == null)
                {
                    return;
                }

                if (tree)
                {
                    parent.DeleteSubKeyTree(leaf, false);
                }
                else
                {
                    parent.DeleteSubKey(leaf, false);
                }
            }
        }

        #endregion

        #region Patch

        private static int Patch(string patches, List<KeyValuePair<string, string>> commandLine, string productFilter, MsiLog log)
        {
            int result = 0;
            foreach (string patchName in patches.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string path = State.HostPath(patchName);
                log.Client("Original patch ==> " + path);
                if (!File.Exists(path))
                {
                    log.Line("Note: 1: 2203 2: " + patchName + " 3: -2147287038");
                    return 1635; // ERROR_PATCH_PACKAGE_OPEN_FAILED
                }

                var patch = State.ReadRecord(path);
                var targets = new List<string>();
                foreach (string code in patch.All("TargetProductCode"))
                {
                    if (ReadProduct(code) != null)
                    {
                        targets.Add(code);
                    }
                }

                foreach (string upgrade in patch.All("TargetUpgradeCode"))
                {
                    targets.AddRange(RelatedProducts(upgrade).Select(p => p.Key));
                }

                if (productFilter != null)
                {
                    targets = targets.Where(t => string.Equals(t, productFilter, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                if (targets.Count == 0)
                {
                    log.Line("Product: " + patchName + " -- The upgrade patch cannot be installed by the Windows Installer service because the program to be upgraded may be missing.");
                    return ErrorPatchTargetNotFound;
                }

                int failCode;
                if (int.TryParse(patch.Get("FailWith") ?? "", out failCode) && failCode != 0)
                {
                    log.Line("Product: " + patchName + " -- Error " + failCode + ". " + ErrorText(failCode.ToString(CultureInfo.InvariantCulture), "InstallFinalize"));
                    return failCode;
                }

                foreach (string code in targets.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var record = ReadProduct(code);
                    string newVersion = patch.Get("ProductVersion");
                    // Apart from DisplayVersion, a patch here changes only the recorded
                    // ProductVersion and adds a Patch line. No file, registry value or service of
                    // the product changes, where a Windows Installer patch applies its transforms
                    // and files.
                    var updated = record.Select(p => p.Key == "ProductVersion" && newVersion != null ? Pair("ProductVersion", newVersion) : p).ToList();
                    updated.Add(Pair("Patch", patch.Get("PatchCode") ?? Path.GetFileName(path)));
                    State.WriteRecord(RecordPath(code), updated);
                    if (newVersion != null)
                    {
                        foreach (string key in new[] { UninstallKey, Uninstall32Key })
                        {
                            using (RegistryKey k = State.OpenKey(key + "\\" + code, false))
                            {
                                k?.SetValue("DisplayVersion", newVersion);
                            }
                        }
                    }

                    log.Line("Windows Installer installed an update. Product Name: " + record.Get("ProductName") + ". Product Version: " +
                             (newVersion ?? record.Get("ProductVersion")) + ". Update Name: " + Path.GetFileName(path) + ". Installation success or error status: 0.");
                }

                int exitCode;
                if (int.TryParse(patch.Get("ExitCode") ?? "0", out exitCode) && exitCode == 3010)
                {
                    result = 3010;
                }
            }

            return result;
        }

        #endregion
    }

    /// <summary>
    /// A verbose Windows Installer log (nothing is written without a log path), in the line
    /// forms of Windows Installer's: "MSI (s) (PID:TID) [HH:MM:SS:mmm]: ...", "Action start
    /// HH:MM:SS: NAME.", "Action ended HH:MM:SS: NAME. Return value N.", "Property(S): NAME =
    /// VALUE", "MainEngineThread is returning N".
    /// </summary>
    internal sealed class MsiLog : IDisposable
    {
        private readonly StreamWriter writer;
        private readonly string ids;

        public MsiLog(string path, bool append, string[] args)
        {
            int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
            ids = string.Format(CultureInfo.InvariantCulture, "({0:X2}:{1:X2})", pid & 0xFF, (pid >> 8) & 0xFF);
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            string hostPath = State.HostPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(hostPath));
            writer = new StreamWriter(new FileStream(hostPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
            writer.AutoFlush = true;
            DateTime now = DateTime.Now;
            writer.WriteLine("=== Verbose logging started: {0}  Build type: SHIP UNICODE 5.00.10011.00  Calling process: C:\\Windows\\system32\\msiexec.exe ===",
                now.ToString("M/d/yyyy  HH:mm:ss", CultureInfo.InvariantCulture));
            Client("Resetting cached policy values");
            Client("Machine policy value 'Debug' is 0");
            Client("******* RunEngine:");
            Client("           ******* Product: " + (args.SkipWhile(a => !a.StartsWith("/", StringComparison.Ordinal)).Skip(1).FirstOrDefault() ?? ""));
            Client("Command Line: " + string.Join(" ", args.Select(State.QuoteIfNeeded)));
        }

        private string Stamp => DateTime.Now.ToString("HH:mm:ss:fff", CultureInfo.InvariantCulture);

        public void Raw(string text)
        {
            writer?.WriteLine(text);
        }

        public void Client(string text)
        {
            writer?.WriteLine("MSI (c) {0} [{1}]: {2}", ids, Stamp, text);
        }

        public void Line(string text)
        {
            writer?.WriteLine("MSI (s) {0} [{1}]: {2}", ids, Stamp, text);
        }

        public void ActionStart(string action)
        {
            writer?.WriteLine("Action start {0}: {1}.", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), action);
        }

        public void ActionEnd(string action, int returnValue)
        {
            writer?.WriteLine("Action ended {0}: {1}. Return value {2}.", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), action, returnValue);
        }

        public void Properties(Dictionary<string, string> props)
        {
            foreach (var p in props.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                writer?.WriteLine("Property(S): {0} = {1}", p.Key, p.Value);
            }
        }

        public void Finished(string productName, string version, Dictionary<string, string> props, int status, bool reconfigured)
        {
            string manufacturer = props.ContainsKey("Manufacturer") ? props["Manufacturer"] : "";
            // Product Language is always 1033 in this line, while Windows Installer reports the
            // product's own language.
            Line(string.Format(CultureInfo.InvariantCulture,
                "Windows Installer {0} the product. Product Name: {1}. Product Version: {2}. Product Language: 1033. Manufacturer: {3}. Installation success or error status: {4}.",
                reconfigured ? "reconfigured" : "installed", productName, version, manufacturer, status));
        }

        public void Removed(string productName, string version, Dictionary<string, string> props, int status)
        {
            string manufacturer = props.ContainsKey("Manufacturer") ? props["Manufacturer"] : "";
            Line(string.Format(CultureInfo.InvariantCulture,
                "Windows Installer removed the product. Product Name: {0}. Product Version: {1}. Product Language: 1033. Manufacturer: {2}. Removal success or error status: {3}.",
                productName, version, manufacturer, status));
        }

        public void EngineReturn(int rc)
        {
            Line("MainEngineThread is returning " + rc);
            Client("MainEngineThread is returning " + rc);
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.WriteLine("=== Verbose logging stopped: {0} ===", DateTime.Now.ToString("M/d/yyyy  HH:mm:ss", CultureInfo.InvariantCulture));
                writer.Dispose();
            }
        }
    }
}
