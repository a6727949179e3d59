// Stand-in for dism.exe, Deployment Image Servicing and Management, for the running Windows
// (/Online): /?, /Get-Features (table or list), /Get-FeatureInfo, /Enable-Feature and
// /Disable-Feature. The features are the state's features.txt ("Name|State" lines): those a
// fresh Windows has enabled (SeedFreshWindows) and those enabled since. Enabling a feature that
// brings a Windows service installs that service (the table Brings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrotro.WindowsStandIn
{
    internal static class Dism
    {
        private static string FeaturesPath => State.PathOf("features.txt");

        /// <summary>Features whose enabling installs a Windows service: service, display name, start type.</summary>
        private static readonly Dictionary<string, string[]> Brings = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "IIS-WebServer", new[] { "W3SVC", "World Wide Web Publishing Service", "auto", "WAS" } },
            { "WAS-WindowsActivationService", new[] { "WAS", "Windows Process Activation Service", "demand", "" } },
            { "MSMQ-Server", new[] { "MSMQ", "Message Queuing", "auto", "" } },
            { "RemoteAssistance", new[] { "RaMgmtSvc", "Remote Assistance Management", "demand", "" } },
        };

        /// <summary>The features a fresh Windows Server has enabled.</summary>
        public static void SeedFreshWindows()
        {
            var features = new List<KeyValuePair<string, string>>();
            foreach (string name in new[] { "NetFx4ServerFeatures", "NetFx4", "Microsoft-Windows-GroupPolicy-ServerAdminTools-Update",
                                            "WindowsServerBackupSnapin", "Server-Core", "ServerCore-WOW64", "Printing-Client",
                                            "Printing-Client-Gui", "Server-Drivers-General", "ServerCore-Drivers-General",
                                            "Server-Shell", "Server-Gui-Mgmt", "Internet-Explorer-Optional-amd64",
                                            "SmbDirect", "Windows-Defender", "MSRDC-Infrastructure" })
            {
                features.Add(new KeyValuePair<string, string>(name, "Enabled"));
            }

            foreach (string name in new[] { "IIS-WebServerRole", "IIS-WebServer", "WAS-WindowsActivationService", "NetFx3ServerFeatures",
                                            "NetFx3", "MSMQ-Server", "Printing-Server-Role", "RemoteAssistance", "TelnetClient" })
            {
                features.Add(new KeyValuePair<string, string>(name, "Disabled"));
            }

            Save(features);
        }

        private static List<KeyValuePair<string, string>> Load()
        {
            var features = new List<KeyValuePair<string, string>>();
            if (File.Exists(FeaturesPath))
            {
                foreach (string line in File.ReadAllLines(FeaturesPath))
                {
                    int bar = line.IndexOf('|');
                    if (bar > 0)
                    {
                        features.Add(new KeyValuePair<string, string>(line.Substring(0, bar), line.Substring(bar + 1)));
                    }
                }
            }

            return features;
        }

        private static void Save(List<KeyValuePair<string, string>> features)
        {
            File.WriteAllLines(FeaturesPath, features.Select(f => f.Key + "|" + f.Value));
        }

        private static void Banner()
        {
            WindowsRelease r = State.Release;
            Console.WriteLine();
            Console.WriteLine("Deployment Image Servicing and Management tool");
            Console.WriteLine("Version: {0}.{1}.{2}.1", r.Major, r.Minor, r.Build);
            Console.WriteLine();
            Console.WriteLine("Image Version: {0}.{1}.{2}.1", r.Major, r.Minor, r.Build);
            Console.WriteLine();
        }

        public static int Run(string[] args)
        {
            var switches = args.Select(a => a.Trim()).ToList();
            Func<string, bool> has = name => switches.Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase));
            Func<string, IEnumerable<string>> values = name => switches
                .Where(s => s.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                .SelectMany(s => s.Substring(name.Length + 1).Trim('"').Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries));
            bool quiet = has("/Quiet");

            if (has("/?") || switches.Count == 0 || (switches.All(s => s.Equals("/English", StringComparison.OrdinalIgnoreCase))))
            {
                Banner();
                Console.WriteLine("DISM.exe [dism_options] {Imaging_command} [<Imaging_arguments>]");
                Console.WriteLine("DISM.exe {/Image:<path_to_offline_image> | /Online} [dism_options]");
                Console.WriteLine("         {servicing_command} [<servicing_arguments>]");
                Console.WriteLine();
                Console.WriteLine("  /Get-Features           - Displays information about all features in a package.");
                Console.WriteLine("  /Get-FeatureInfo        - Displays information about a specific feature.");
                Console.WriteLine("  /Enable-Feature         - Enables a specific feature in the image.");
                Console.WriteLine("  /Disable-Feature        - Disables a specific feature in the image.");
                return 0;
            }

            // Only /Online is serviced: an offline image named with /Image:<path>, which DISM
            // itself can service, ends here with error 87.
            if (!has("/Online"))
            {
                Banner();
                Console.WriteLine("Error: 87");
                Console.WriteLine();
                Console.WriteLine("Only the running operating system (/Online) can be serviced on this Windows.");
                return 87;
            }

            List<KeyValuePair<string, string>> features = Load();
            List<string> names = values("/FeatureName").ToList();

            if (has("/Get-Features"))
            {
                if (!quiet)
                {
                    Banner();
                }

                Console.WriteLine("Features listing for package : Microsoft-Windows-Foundation-Package~31bf3856ad364e35~amd64~~{0}.{1}.{2}.1",
                    State.Release.Major, State.Release.Minor, State.Release.Build);
                Console.WriteLine();
                bool table = values("/Format").Any(v => v.Equals("Table", StringComparison.OrdinalIgnoreCase));
                if (table)
                {
                    Console.WriteLine("------------------------------------------- | --------");
                    Console.WriteLine("Feature Name                                | State");
                    Console.WriteLine("------------------------------------------- | --------");
                    foreach (var f in features)
                    {
                        Console.WriteLine("{0,-43} | {1}", f.Key, f.Value);
                    }
                }
                else
                {
                    foreach (var f in features)
                    {
                        Console.WriteLine("Feature Name : {0}", f.Key);
                        Console.WriteLine("State : {0}", f.Value);
                        Console.WriteLine();
                    }
                }

                Console.WriteLine();
                Console.WriteLine("The operation completed successfully.");
                return 0;
            }

            if (has("/Get-FeatureInfo"))
            {
                string name = names.FirstOrDefault();
                var f = features.FirstOrDefault(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase));
                Banner();
                if (f.Key == null)
                {
                    Console.WriteLine("Error: 0x800f080c");
                    Console.WriteLine();
                    Console.WriteLine("Feature name {0} is unknown.", name);
                    return unchecked((int)0x800f080c);
                }

                Console.WriteLine("Feature Information:");
                Console.WriteLine();
                Console.WriteLine("Feature Name : {0}", f.Key);
                // The display name is the feature name again, where DISM shows a separate readable
                // display name and a description for each feature.
                Console.WriteLine("Display Name : {0}", f.Key);
                Console.WriteLine("Restart Required : Possible");
                Console.WriteLine("State : {0}", f.Value);
                Console.WriteLine();
                Console.WriteLine("The operation completed successfully.");
                return 0;
            }

            bool enable = has("/Enable-Feature");
            if (enable || has("/Disable-Feature"))
            {
                if (names.Count == 0)
                {
                    Banner();
                    Console.WriteLine("Error: 87");
                    Console.WriteLine();
                    Console.WriteLine("The /FeatureName option must be specified.");
                    return 87;
                }

                if (!quiet)
                {
                    Banner();
                    Console.WriteLine(enable ? "Enabling feature(s)" : "Disabling feature(s)");
                    Console.WriteLine("[==========================100.0%==========================]");
                }

                foreach (string name in names)
                {
                    // A name missing from features.txt is added with the new state. DISM rejects a
                    // feature it does not know with 0x800f080c, as /Get-FeatureInfo does here.
                    int index = features.FindIndex(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase));
                    var entry = new KeyValuePair<string, string>(index >= 0 ? features[index].Key : name, enable ? "Enabled" : "Disabled");
                    if (index >= 0)
                    {
                        features[index] = entry;
                    }
                    else
                    {
                        features.Add(entry);
                    }

                    string[] brings;
                    if (Brings.TryGetValue(name, out brings))
                    {
                        if (enable && Services.Find(brings[0]) == null)
                        {
                            int startType;
                            bool delayed;
                            Services.ParseStartType(brings[2], out startType, out delayed);
                            // Each brought service gets the same svchost -k iissvcs image path,
                            // whatever the feature. On Windows, Message Queuing runs from
                            // mqsvc.exe instead.
                            Services.Save(new Service
                            {
                                Name = brings[0], DisplayName = brings[1], StartType = startType, State = 4,
                                BinaryPath = @"C:\Windows\system32\svchost.exe -k iissvcs",
                                DependsOn = brings[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList(),
                                Product = "feature:" + name,
                            });
                        }
                        else if (!enable && Services.Find(brings[0]) != null)
                        {
                            Services.Delete(brings[0]);
                        }
                    }
                }

                Save(features);
                if (!quiet)
                {
                    Console.WriteLine("The operation completed successfully.");
                }

                return 0;
            }

            Banner();
            Console.WriteLine("Error: 87");
            Console.WriteLine();
            Console.WriteLine("The command {0} is not known to this Windows.", string.Join(" ", args));
            return 87;
        }
    }
}
