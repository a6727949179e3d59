using System;
using System.Collections.Generic;

using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.ServerComponents.Components;
using System.IO;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    /// <summary>
    /// Broker service component of the delivery controller, installed as a shared component and
    /// configured after the base configure step.
    /// </summary>
    public sealed class StormBrokerComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32 { get { return "{4C35AF97-684D-4B21-8E00-14E2200BDBDC}"; } }
        protected override string UpgradeCode64 { get { return "{DCD61024-BE72-49C9-B21A-D53C641B722B}"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\Broker_Service_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\Broker_Service_x64.msi"; } }
        /// <summary>
        /// Passed as the reinstall mode when the MSI is reinstalled during upgrade.
        /// </summary>
        protected override string ReinstallMode { get { return "amus"; } }
        /// <summary>
        /// Each entry maps an upgrade code to its package file name; products found under these
        /// codes are removed while this one installs. A new instance is built on every read.
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            get
            {
                return new Dictionary<string, string>
                {
                    {"{8959D883-EA05-4A92-B0BE-4C52A2ED70E4}", "AlgonquinRemotePCService.msi"},
                    {"{EE986812-2485-494D-B210-6F3768AD0A26}", "CommonCommands_x86.msi"},
                    {"{F69EF596-80BF-49A5-B74B-8FA2D27A4C4E}", "CommonCommands_x64.msi"},
                    {"{9A9E571D-5992-4132-BA3C-FA80F0CD7B08}", "Xaxdproxy.msi"},
                    {"{95bfc9de-cf37-4323-b6fa-ffed0617412a}", "AzureClassicPplugin.msi"}
                };
            }
        }

        public StormBrokerComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            // Cost units track seconds at roughly 13.4 per unit, so 6.63 comes to about 89s.
            get { return 6.6328125; } // ~89s
        }

        public override double ConfigureCost
        {
            get { return 2.1139125; } // ~28s
        }
        public override double UninstallCost
        {
            get { return 0d; }
        }
        public override bool IsShared
        {
            get
            {
                return true;
            }
        }
        public override string Name
        {
            get { return NonLocalizedResources.ComponentStormBroker; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // Add order may matter if dependencies are installed in list order: runtimes come
            // first, then the database and SDK pieces.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));

            // Special case: New for XD7.14: Always install LocalDB, even if SQL 2016 Express is available.
            if (MetaInstallerApplication.IsOnPrem)
            {
                // LocalDB is added only on fresh on-prem installs, never during an upgrade.
                if (!InstallationEnvironment.Upgrading)
                {
                    Dependencies.Add(Manager.GetComponent(typeof(SqlLocalDB)));
                }
                // CODESYNC: (OnPrem only) ConfigurationSync powershell script also depdends on these components.
                Dependencies.Add(Manager.GetComponent(typeof(ConfigurationSyncComponent)));
                // Both entries above are added only on-prem, so any change here must be matched in
                // the configuration sync script.
                Dependencies.Add(Manager.GetComponent(typeof(HighLevelPowerShellSDKComponent)));
            }
            // SQL Express is a dependency in every mode, on-prem or not.
            Dependencies.Add(Manager.GetComponent(typeof(SqlExpressComponent)));

            // CODESYNC: Any components Delivery Controller needs to be installed must also be referenced by the ConfigurationSync component.
            Dependencies.Add(Manager.GetComponent(typeof(PolicyComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(StormSdkComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(LicensingAdminPowerShellSnapIn)));
            Dependencies.Add(Manager.GetComponent(typeof(UPMSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(AppVComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // Relative registry path under which this component keeps its configuration, giving
            // "Broker\Service".
            return Path.Combine("Broker", "Service");
        }

        /// <summary>
        /// Can only install in Outpost if InstallationManager("Connector") doesn't have AVersionIsInstalled set to true
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            // First check to see if the Connector Metainstaller is already installed
            bool connMetaInstalled = false;
            // A failure to detect the Connector product is logged and then treated as "not
            // installed", so install is still allowed.
            try
            {
                var connMetaInstaller = new InstallationManager(ProductName.Connector);
                if (connMetaInstaller.GetComponent<ConnectorMetaInstallerComponent>().AVersionIsInstalled)
                {
                    connMetaInstalled = true;
                }
            }
            catch (Exception exp)
            {
                Log.TraceErr("Error detecting Any Version of Connector metainstaller: {0}", exp);
            }

            // Then only return true if it is not a DC and the Connector metainstaller is not installed
            return base.CanInstallOnThisMachine() &&
                !InstallationEnvironment.IsDomainController &&
                !connMetaInstalled;
        }

        /// <summary>
        /// Control which parameters are used in the broker install and upgrade.
        /// For example, only install the HA service during a full DDC install.
        /// </summary>
        /// <param name="msiParams">The Broker MSI parameters.</param>
        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // Base parameters go first, and the HA flag is appended after them.
            base.CalculateMsiParameters(msiParams);
            if (MetaInstallerApplication.IsOnPrem)
            {
                // The high availability service is requested only for on-prem installs.
                msiParams.Append("INSTALL_HIGH_AVAILABILITY_SERVICE", "1");
            }
        }

        /// <summary>
        /// On upgrade, stop the Broker Service and HA Service 
        /// so that the Broker.exe and Hss.exe binaries can be replaced.
        /// </summary>
        public override void PrepareUpgrade()
        {
            // Both services must stop before the MSI replaces their binaries; a service that keeps
            // running can hold its files in use.
            CoreUtilities.StopService("ObrotroBrokerService");
            CoreUtilities.StopService("ObrotroHighAvailabilityService");
        }

        public override void Configure(InstallationContext context)
        {
            base.Configure(context);
            if (MetaInstallerApplication.IsOnPrem)
            {
                // HA configuration runs after base configuration and only on-prem, matching the
                // unconfigure step in Remove.
                Configure(context, "HACONFIGTOOL");
            }
        }

        /// <summary>
        /// Uninstalls the broker service, in addition to the other bits
        /// </summary>
        public override void Remove(InstallationContext context)
    {
            if (MetaInstallerApplication.IsOnPrem)
            {
                // HA configuration is undone before the base removal, the reverse of the order
                // used in Configure.
                Unconfigure("HACONFIGTOOL");
            }
            base.Remove(context);
        }
    }
}
