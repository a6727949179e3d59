using System;
using System.IO;
using Xunit;

// The program keeps its state in statics (InstallationEnvironment, Log, the session), so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Obrotro.MetaInstaller.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Gives the test process a registry of its own (Mono keeps it in files), before anything
        /// opens it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            string registry = Path.Combine(Path.GetTempPath(), "metainstaller-tests-" + Guid.NewGuid().ToString("N"), "registry");
            Directory.CreateDirectory(registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }
    }
}
