/*
 * Wraps the print server MSI package: it supplies one package path and upgrade code for both
 * architectures, declares its runtime and role dependencies, and runs a configuration tool.
 * Install calls Configure first and then base.Install, so the configuration pass, driven by the
 * user's port preference, runs ahead of the package install. The OS check allows only three server
 * versions before it defers to the base check.
 */
using System;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Components;

namespace Obrotro.MetaInstaller.PrintServer.Components
{
    public class PrintServerComponent : MsiComponent
    {
        /// <summary>
        /// Mirrors the 64-bit value, so 32-bit and 64-bit installs share one upgrade code;
        /// MsiPath32 below does the same for the package path.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;

        protected override string UpgradeCode64 => "{C6B77583-0ED3-4E64-B9EF-19AFB65A5CEE}";

        protected override string MsiPath32 => MsiPath64;

        protected override string MsiPath64 => @"Universal Print Server\UpsServer_x64.msi";

        public PrintServerComponent(InstallationManager manager) : base(manager) { }

        public override double InstallCost => 8.6423;

        public override double ConfigureCost => 0;

        public override double UninstallCost => 0;

        public override string Name => NonLocalizedResources.ComponentPrintServer;

        protected override void InitializeDependencies()
        {
            // On 64-bit machines the 32-bit runtime is added ahead of the native runtime, so the
            // list holds three dependencies there and two elsewhere.
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent<VCRuntimeComponent32>());
            }
            Dependencies.Add(Manager.GetComponent<VCRuntimeComponent>());
            Dependencies.Add(Manager.GetComponent<PrintingServerRoleComponent>());
        }

        protected override bool CallPipcDuringUpgrade => true;

        public override void Install(InstallationContext context)
        {
            //In case pre-configuration changes server config (eg. set tracing level to verbose) then next line must happen before pre-configure
            Configure(context);

            base.Install(context);
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Pre-Configure() for UPS Server.");
            // Each fragment ends in a space so the next flag can be appended directly; with the
            // preference on, the tool receives "/ExecutionMode:ConfigureUpsServer
            // /ENABLE_UPSSERVER_PORT:TRUE ".
            String commandLineArguments = "/ExecutionMode:ConfigureUpsServer ";
            if (InstallationEnvironment.UserPrefs.ConfigureUpsServerPrinterPorts)
            {
                commandLineArguments = commandLineArguments + "/ENABLE_UPSSERVER_PORT:TRUE ";
            }
            else
            {
                commandLineArguments = commandLineArguments + "/ENABLE_UPSSERVER_PORT:FALSE ";
            }
            ConfigUtilities.ExecuteIcaConfigurationTool(commandLineArguments, false);
        }

        public override bool CanInstallOnThisMachine()
        {
            OS osVersion = InstallationEnvironment.OSVersion;
            bool result = ((osVersion == OS.WindowsServer2016) || (osVersion == OS.WindowsServer2019) || (osVersion == OS.WindowsServer2022));

            // Any other OS returns false here without consulting the base check.
            if (!result) return false;

            return base.CanInstallOnThisMachine();
        }
    }
}
