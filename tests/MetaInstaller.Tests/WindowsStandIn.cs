using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.MetaInstaller.Tests
{
    /// <summary>
    /// One machine of the Windows stand-in (stubs/Windows): fresh state, registry and temp folders,
    /// media made by make-media, and the setup programs run on it under Mono as a user runs them.
    /// </summary>
    internal sealed class WindowsStandIn
    {
        private static readonly string Repository = FindRepository();
        private static readonly string StandIn = Path.Combine(Repository, "stubs", "Windows");

        private readonly Dictionary<string, string> environment = new Dictionary<string, string>();

        public WindowsStandIn(string release = "server2022")
        {
            Root = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Temp = Path.Combine(Root, "tmp");
            Directory.CreateDirectory(Temp);
            environment["PATH"] = Path.Combine(StandIn, "System32") + ":" + Environment.GetEnvironmentVariable("PATH");
            environment["LD_LIBRARY_PATH"] = Path.Combine(StandIn, "out");
            environment["MONO_CONFIG"] = Path.Combine(StandIn, "out", "mono-config");
            environment["MONO_IOMAP"] = "all";
            environment["OBROTRO_WINDOWS_STATE"] = Path.Combine(Root, "state");
            environment["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            environment["TMPDIR"] = Temp;
            environment["OBROTRO_WINDOWS"] = release;
            Assert.Equal(0, Run("winhost", "init").ExitCode);
        }

        public string Root { get; }

        public string Temp { get; }

        public string State => environment["OBROTRO_WINDOWS_STATE"];

        /// <summary>
        /// The setup program's log of the last run.
        /// </summary>
        public string SetupLog => File.ReadAllText(Path.Combine(Temp, "Obrotro", "XenDesktop Installer", "XenDesktop Installation.log"));

        /// <summary>
        /// Makes installation media with make-media's options and returns its folder.
        /// </summary>
        public string MakeMedia(params string[] options)
        {
            string media = Path.Combine(Root, "media-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Assert.Equal(0, Run("python3", new[] { Path.Combine(StandIn, "make-media"), media }.Concat(options).ToArray()).ExitCode);
            return media;
        }

        /// <summary>
        /// Runs a setup program of the media with the given switches, as a user starts it.
        /// </summary>
        public ProcessResult Setup(string program, params string[] args)
        {
            return Run("mono", new[] { program }.Concat(args).ToArray());
        }

        /// <summary>
        /// The value of a registry value on this machine, or null.
        /// </summary>
        public string RegistryValue(string key, string value)
        {
            ProcessResult query = Run("reg", "query", key, "/v", value);
            return query.ExitCode == 0 ? query.Output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(value + " ", StringComparison.Ordinal)) : null;
        }

        public ProcessResult Run(string fileName, params string[] args)
        {
            string output = Path.Combine(Root, "output-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", "-c '\"$0\" \"$@\" >\"$OUTPUT_FILE\" 2>&1' " + string.Join(" ", new[] { fileName }.Concat(args).Select(Quote)))
            {
                UseShellExecute = false,
            };
            foreach (KeyValuePair<string, string> variable in environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            start.EnvironmentVariables["OUTPUT_FILE"] = output;

            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(10 * 60 * 1000), fileName + " did not end");
                return new ProcessResult(process.ExitCode, File.Exists(output) ? File.ReadAllText(output) : string.Empty);
            }
        }

        private static string Quote(string arg)
        {
            return "'" + arg.Replace("'", "'\\''") + "'";
        }

        private static string FindRepository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "MetaInstaller.slnx")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        /// <summary>
        /// The names of the products Windows Installer has recorded as installed on this machine.
        /// </summary>
        public string[] InstalledProducts()
        {
            string products = Path.Combine(State, "msi", "products");
            return Directory.Exists(products)
                ? Directory.GetFiles(products, "*.txt").SelectMany(File.ReadAllLines).Where(l => l.StartsWith("ProductName=", StringComparison.Ordinal)).Select(l => l.Substring("ProductName=".Length)).ToArray()
                : new string[0];
        }

        /// <summary>
        /// An environment variable of the runs on this machine (for example OBROTRO_PS_SITE, the
        /// site the PowerShell stand-in answers from), or null.
        /// </summary>
        public string this[string variable]
        {
            get { return environment.TryGetValue(variable, out string value) ? value : null; }
            set { environment[variable] = value; }
        }

        /// <summary>
        /// The repository's folder (the one holding MetaInstaller.slnx), for the built programs.
        /// </summary>
        public static string RepositoryFolder => Repository;

        /// <summary>
        /// Runs a setup program while another Windows Installer run holds its global mutex
        /// (Global\_MSIExecute). Mono's named mutexes are seen only within one process, so the
        /// holder is a small program (built with mcs) that takes the mutex and then runs the setup
        /// program in its own process, in an application domain of the program's folder.
        /// </summary>
        public ProcessResult HoldingInstallerMutex(string program, params string[] args)
        {
            string holder = Path.Combine(Root, "MutexHolder.exe");
            if (!File.Exists(holder))
            {
                string source = Path.Combine(Root, "MutexHolder.cs");
                File.WriteAllText(source,
                    "using System; using System.Linq; using System.Threading;\n" +
                    "static class MutexHolder { static int Main(string[] a) {\n" +
                    "  using (new Mutex(true, @\"Global\\_MSIExecute\")) {\n" +
                    "    AppDomain setup = AppDomain.CreateDomain(\"setup\", null, new AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(a[0]) });\n" +
                    "    return setup.ExecuteAssembly(a[0], a.Skip(1).ToArray()); } } }\n");
                Assert.Equal(0, Run("mcs", "-out:" + holder, source).ExitCode);
            }
            return Run("mono", new[] { holder, program }.Concat(args).ToArray());
        }
    }

    internal sealed class ProcessResult
    {
        public ProcessResult(int exitCode, string output)
        {
            ExitCode = exitCode;
            Output = output;
        }

        public int ExitCode { get; }

        public string Output { get; }
    }
}
