// Stand-in for reg.exe, the registry's command-line tool, over the registry the setup program
// reads (Mono's, in MONO_REGISTRY_PATH): "reg query KEY [/v NAME | /ve] [/s]",
// "reg add KEY [/v NAME | /ve] [/t TYPE] [/d DATA] [/s SEPARATOR] [/f]" and
// "reg delete KEY [/v NAME | /ve | /va] [/f]". A test can set up what a Windows has (a pending
// restart marker, a RunOnce command) and look at what the setup program left, as one would with
// reg.exe on Windows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Obrotro.WindowsStandIn
{
    /// <summary>
    /// Parses reg.exe's switches into a case-insensitive option map, then queries, adds or deletes
    /// through State.OpenKey and Microsoft.Win32's RegistryKey, printing in reg.exe's layout and
    /// exit codes.
    /// </summary>
    internal static class Reg
    {
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("ERROR: Invalid syntax.");
                Console.Error.WriteLine("Type \"REG /?\" for usage.");
                return 1;
            }

            string operation = args[0].ToLowerInvariant();
            string keyName = args[1];
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 2; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Equals("/v", StringComparison.OrdinalIgnoreCase) || a.Equals("/t", StringComparison.OrdinalIgnoreCase) ||
                    a.Equals("/d", StringComparison.OrdinalIgnoreCase) || (a.Equals("/s", StringComparison.OrdinalIgnoreCase) && operation == "add"))
                {
                    options[a] = i + 1 < args.Length ? args[++i] : "";
                }
                else
                {
                    options[a] = "";
                }
            }

            string name = options.ContainsKey("/ve") ? "" : options.ContainsKey("/v") ? options["/v"] : null;
            try
            {
                switch (operation)
                {
                    case "query":
                        return Query(keyName, name, options.ContainsKey("/s"));
                    case "add":
                        return Add(keyName, name, options);
                    case "delete":
                        return Delete(keyName, name, options.ContainsKey("/va"));
                    default:
                        Console.Error.WriteLine("ERROR: Invalid syntax.");
                        return 1;
                }
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine("ERROR: " + e.Message);
                return 1;
            }
        }

        private static string TypeName(RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return "REG_DWORD";
                case RegistryValueKind.QWord: return "REG_QWORD";
                case RegistryValueKind.MultiString: return "REG_MULTI_SZ";
                case RegistryValueKind.ExpandString: return "REG_EXPAND_SZ";
                case RegistryValueKind.Binary: return "REG_BINARY";
                // Kinds not listed here, such as RegistryValueKind.None, show as REG_SZ in this
                // stub, where reg.exe shows REG_NONE.
                default: return "REG_SZ";
            }
        }

        private static string Show(object value, RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return "0x" + ((int)value).ToString("x", CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return "0x" + ((long)value).ToString("x", CultureInfo.InvariantCulture);
                case RegistryValueKind.MultiString: return string.Join("\\0", (string[])value);
                case RegistryValueKind.Binary: return string.Concat(((byte[])value).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private static int Query(string keyName, string name, bool recurse)
        {
            using (RegistryKey key = State.OpenKey(keyName, false))
            {
                if (key == null)
                {
                    Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                    return 1;
                }

                if (name != null)
                {
                    object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (value == null)
                    {
                        Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                        return 1;
                    }

                    Console.WriteLine();
                    // The key is printed as typed, so HKLM stays HKLM; reg.exe prints the full
                    // root name, such as HKEY_LOCAL_MACHINE.
                    Console.WriteLine(keyName);
                    RegistryValueKind kind = key.GetValueKind(name);
                    Console.WriteLine("    {0}    {1}    {2}", name.Length == 0 ? "(Default)" : name, TypeName(kind), Show(value, kind));
                    Console.WriteLine();
                    return 0;
                }

                // With /s, reg.exe ends the listing with an "End of search: N match(es) found."
                // line, which this stub does not print.
                PrintKey(keyName, key, recurse);
                return 0;
            }
        }

        private static void PrintKey(string keyName, RegistryKey key, bool recurse)
        {
            Console.WriteLine();
            Console.WriteLine(keyName);
            foreach (string valueName in key.GetValueNames())
            {
                RegistryValueKind kind = key.GetValueKind(valueName);
                Console.WriteLine("    {0}    {1}    {2}", valueName.Length == 0 ? "(Default)" : valueName, TypeName(kind),
                    Show(key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames), kind));
            }

            foreach (string sub in key.GetSubKeyNames())
            {
                if (recurse)
                {
                    using (RegistryKey child = key.OpenSubKey(sub))
                    {
                        if (child != null)
                        {
                            PrintKey(keyName + "\\" + sub, child, true);
                        }
                    }
                }
                else
                {
                    Console.WriteLine(keyName + "\\" + sub);
                }
            }
        }

        private static int Add(string keyName, string name, Dictionary<string, string> options)
        {
            string type = options.ContainsKey("/t") ? options["/t"].ToUpperInvariant() : "REG_SZ";
            string data = options.ContainsKey("/d") ? options["/d"] : "";
            // /f is never read, so an existing value is overwritten without the overwrite prompt
            // reg.exe gives when /f is absent.
            using (RegistryKey key = State.OpenKey(keyName, true))
            {
                if (name != null)
                {
                    // Only these five types are accepted; reg.exe also takes REG_BINARY and
                    // REG_NONE.
                    switch (type)
                    {
                        case "REG_DWORD":
                            key.SetValue(name, unchecked((int)ParseNumber(data)), RegistryValueKind.DWord);
                            break;
                        case "REG_QWORD":
                            key.SetValue(name, ParseNumber(data), RegistryValueKind.QWord);
                            break;
                        case "REG_MULTI_SZ":
                            string separator = options.ContainsKey("/s") ? options["/s"] : "\\0";
                            key.SetValue(name, data.Split(new[] { separator }, StringSplitOptions.None), RegistryValueKind.MultiString);
                            break;
                        case "REG_EXPAND_SZ":
                            key.SetValue(name, data, RegistryValueKind.ExpandString);
                            break;
                        case "REG_SZ":
                            key.SetValue(name, data, RegistryValueKind.String);
                            break;
                        default:
                            Console.Error.WriteLine("ERROR: Invalid syntax. The type {0} is not known here.", type);
                            return 1;
                    }
                }
            }

            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static long ParseNumber(string text)
        {
            string t = text.Trim();
            return t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.Parse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : long.Parse(t, CultureInfo.InvariantCulture);
        }

        private static int Delete(string keyName, string name, bool allValues)
        {
            if (!State.KeyExists(keyName))
            {
                Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                return 1;
            }

            // /f is not read here either: the delete goes ahead without the confirmation prompt
            // reg.exe shows when /f is absent.
            if (name != null || allValues)
            {
                using (RegistryKey key = State.OpenKey(keyName, false))
                {
                    if (allValues)
                    {
                        foreach (string valueName in key.GetValueNames())
                        {
                            key.DeleteValue(valueName, false);
                        }
                    }
                    else if (key.GetValue(name) == null)
                    {
                        Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");
                        return 1;
                    }
                    else
                    {
                        key.DeleteValue(name, false);
                    }
                }
            }
            else
            {
                string root, sub;
                State.SplitKey(keyName, out root, out sub);
                State.Root(root).DeleteSubKeyTree(sub, false);
            }

            Console.WriteLine("The operation completed successfully.");
            return 0;
        }
    }
}
