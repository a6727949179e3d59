/*
 * Describes the WebStudio MSI package, which depends on DotNet48Component, IisComponent,
 * UrlRewriteComponent and ARRComponent and has the largest configure cost in these files. Its
 * configuration arguments come from CalculateConfigCommandLineParams. An upgrade passes only
 * --Upgrade, while a fresh configuration names the controller servers and adds --ConfigHttps.
 */
using System;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Exceptions;
using System.Net;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Represents the WebStudio component.
    /// </summary>
    internal sealed class WebStudioComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32 { get { return "{E6051634-FE06-458D-875D-DF4053A12352}"; } }
        protected override string UpgradeCode64 { get { return "{0251EF13-E339-4BB8-9638-DDE84B497779}"; } }
        protected override string MsiPath32 { get { return @"DesktopStudio\WebStudio_x86.msi"; } }
        protected override string MsiPath64 { get { return @"DesktopStudio\WebStudio_x64.msi"; } }

        public WebStudioComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.12664; }
        }

        public override double ConfigureCost
        {
            get { return 16.84562; }
        }

        public override double UninstallCost
        {
            get { return 1.1086; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentWebStudio; }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent<DotNet48Component>());
            Dependencies.Add(Manager.GetComponent<IisComponent>());
            Dependencies.Add(Manager.GetComponent<UrlRewriteComponent>());
            Dependencies.Add(Manager.GetComponent<ARRComponent>());
        }

        protected override bool CallPipcDuringUpgrade
        {
            get { return true; }
        }

        public override string RegistryConfigurationPath()
        {
            return "WebStudio";
        }

        protected override string CalculateConfigCommandLineParams()
        {
            // Returns --Upgrade with no server list in either of two cases: this component is
            // mid-upgrade, or the whole installation is upgrading and this component needs it.
            if (PerformingUpgrade || (InstallationEnvironment.Upgrading && NeedsUpgrading))
            {
                return "--Upgrade";
            }

            var controllerList = InstallationEnvironment.UserPrefs.ControllerNames;

            if (string.IsNullOrEmpty(controllerList))
            {
                // This fallback is used when the DNS lookup throws; any exception is swallowed.
                string hostName = "localhost";
                try
                {
                    // Uses the host name that DNS reports for localhost. For example, empty
                    // ControllerNames and a lookup returning ddc01.corp give "--Server ddc01.corp
                    // --ConfigHttps".
                    hostName = Dns.GetHostEntry("localhost").HostName;
                }
                catch (Exception)
                {
                    // Ignore any errors in getting the host entry.
                    // It's ok to silently default to local host.
                }
                return "--Server " + hostName + " --ConfigHttps";
            }
            else
            {
                // Joins whatever list CreateControllerDnsList returns with commas, so two entries
                // a and b give "--Server a,b --ConfigHttps".
                var controllers = CoreUtilities.CreateControllerDnsList(controllerList);
                return "--Server " + String.Join(",", controllers) + " --ConfigHttps";
            }
        }
    }
}
