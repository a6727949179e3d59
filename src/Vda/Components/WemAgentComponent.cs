using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Vda.Components;
using System.Collections.ObjectModel;
using System.IO;
using System;
using System.Collections.Generic;
using AnalyticsSession = Obrotro.MetaInstaller.Analytics.Session;


namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// WemAgentComponent component class
    /// </summary>
    public sealed class WemAgentComponent : VdaMsiComponent
    {
        #region Constructors

        /// <param name="manager">InstallationManager instance</param>
        public WemAgentComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion

        #region VdaComponent Implementation

        /// <summary>
        /// UpgradeCode for 32-bit version of this msi
        /// </summary>
        protected override string UpgradeCode32
        {
            // The 32-bit and 64-bit packages share one upgrade code, so either bitness resolves to
            // the same product.
            get { return UpgradeCode64; }
        }

        /// <summary>
        /// UpgradeCode for 64-bit version of this msi
        /// </summary>
        protected override string UpgradeCode64
        {
            get { return "{DBB80B03-2690-42D5-8AA3-24E32A4A314B}"; }
        }


        /// <summary>
        /// Relative path (from components package root) to installer msi for the 32-bit version
        /// </summary>
        protected override string MsiPath32
        {
            // Both bitnesses install the same msi, so changing the 64-bit path also changes the
            // 32-bit one.
            get { return MsiPath64; }
        }

        /// <summary>
        /// Relative path (from components package root) to installer msi for the 64-bit version
        /// </summary>
        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\obrotro_wem_agent_core.msi"; }
        }
        /// <summary>
        /// RemoveDuringInstallUpgradeCodes version of the Workspace Environment Management Agent msi that was previously installed
        /// </summary>
        protected override Dictionary<string, string> RemoveDuringInstallUpgradeCodes
        {
            // A new collection is built on every read, so callers cannot change the stored list.
            get { return new Dictionary<string, string> { { "{F00F0552-77AE-4886-B729-EB26B5089833}", "WemAgent v1.0.4" } }; } //v1.0.4
        }

        // The name of this component for display purposes
        public override string Name { get { return Properties.Resources.ComponentWemAgent; } }

        /// <summary>
        /// Override default install time estimates to allow faster install estimate to get
        /// back closer to actual results.  To normalize these, all installer components on
        /// the Xd7.15 media were measured on a base installer machine, then
        /// normalized against the size of each component.  These numbers represent ms/kb
        /// of the downloaded size of the component.
        /// </summary>
        public override double InstallCost
        {
            // The cost is in milliseconds per kilobyte, so a 10,000 KB download is estimated at
            // about 594 seconds.
            get { return 59.4298666666667; }
        }

        /// <summary>
        /// Configure cost as calculated based on empirical testing with various cost values
        /// to get back to expected installer duration
        /// </summary>
        public override double ConfigureCost
        {
            get { return 21.2936D; }
        }

        /// <summary>
        /// No point in recording an uninstall cost since uninstalling a component is rare
        /// </summary>
        public override double UninstallCost
        {
            // A zero cost leaves uninstall time out of progress estimates.
            get { return 0; }
        }
        #endregion

        #region Remove
        /// <summary>
        /// WEM agent removal
        /// </summary>
        public override void Remove(InstallationContext context)
        {
            // Removal skips any unconfigure step and only uninstalls the msi.
            RemoveWithoutUnconfigure(context);
        }

        #endregion

        #region Post Installation Configuration
        /// <summary>
        /// This method is used to indicate if the component will be displayed in add/remove programs
        /// for future reconfiguration.
        /// </summary>
        public override bool IsReconfigurable()
        {
            return true;
        }


        /// <summary>
        /// Compile params for actual call into AgentConfigurationUtility.exe
        /// </summary>
        /// <returns>params to use in Agent config tool</returns>
        protected override string CalculateConfigCommandLineParams()
        {
            string wemConfigCmdLine = null;
            // Any value other than OnPrem, including Undefined, takes the cloud branch.
            if (InstallationEnvironment.UserPrefs.WemInfrastructure != WemInfrastructureType.OnPrem)
            {
                // With no connectors given, the command line stays null and the configuration tool
                // is never run.
                if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.WemCloudConnectors))
                {
                    wemConfigCmdLine = @"setup --cloud --connectors " + InstallationEnvironment.UserPrefs.WemCloudConnectors;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.WemServerNames))
                {
                    // Ports are appended exactly as stored; only the server names are checked for
                    // emptiness.
                    wemConfigCmdLine = @"setup --onprem --server " + InstallationEnvironment.UserPrefs.WemServerNames
                        + " --agentport " + InstallationEnvironment.UserPrefs.WemAgentPort
                        + " --cacheddatasyncport " + InstallationEnvironment.UserPrefs.WemCachedDataSyncPort;
                }
            }

            // Firewall and cache options are only appended to a cloud or on-premises setup
            // command, never sent on their own.
            if (!string.IsNullOrEmpty(wemConfigCmdLine))
            {
                if (InstallationEnvironment.UserPrefs.WemAddFirewallRules)
                {
                    wemConfigCmdLine += @" --addfirewallrules ";
                }
                if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.WemAgentCacheLocation))
                {
                    // The cache path is wrapped in double quotes so that a path containing spaces
                    // stays one argument.
                    wemConfigCmdLine += (@" --agentcachelocation """ + InstallationEnvironment.UserPrefs.WemAgentCacheLocation + "\"");
                }
            }

            return wemConfigCmdLine;
        }

        /// <summary>
        /// Get the Config tool path
        /// </summary>
        protected override string GetConfigToolPath(string toolKey = "AgentLocation")
        {
            // A missing registry value yields null and falls through to the bare file name.
            string wemPath = (string)RegistryUtilities.GetRegValue(@"SYSTEM\CurrentControlSet\Control\Norskale\Agent Host", toolKey);
            if (wemPath != null)
            {
                return Path.Combine(wemPath, "AgentConfigurationUtility.exe");      // like:  C:\\Program Files (x86)\Obrotro\Workspace Environment Management Agent\AgentConfigurationUtility.exe
            }
            // The bare name never passes the File.Exists check in Configure unless the process
            // working directory holds the tool.
            return "AgentConfigurationUtility.exe";                  // worst case assume in PATH
        }

        /// <summary>
        /// Perform any additional configuration required for the component post installation
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering WemAgentComponent::Configure()");

            String wem_agent_config_tool = GetConfigToolPath("AgentLocation");
            string wem_agent_params = CalculateConfigCommandLineParams();

            // On an upgrade the existing agent settings are kept, so the tool is not run and
            // NeedsConfiguring is left untouched.
            if (InstallationEnvironment.Upgrading == true) 
            {
                Log.TraceMsg("WemAgentComponent is PerformingUpgrade >> skipping component config:  [" + wem_agent_config_tool + " " + wem_agent_params + "]");
            }
            else
            {
                Log.TraceMsg("WemAgentComponent Configure using:  [" + wem_agent_config_tool + " " + wem_agent_params + "]");

                // The analytics event must be closed on every path that leaves this branch,
                // including the throw below.
                PkgEvent wemCfgWmPkgEvent = AnalyticsSession.Controller.NewPkgEvent("MSICfgWM", "config", GetType().Name);
                // A missing tool is fatal for the component, unlike a nonzero exit code from the
                // tool, which is only logged.
                if (String.IsNullOrEmpty(wem_agent_config_tool) || !File.Exists(wem_agent_config_tool))
                {
                    AnalyticsSession.Controller.ClosePkgEvent(wemCfgWmPkgEvent, "failed path " + Path.GetFileName(wem_agent_config_tool), false);
                    // Code -1005 and the INSTALLDIR path identify this failure to the caller.
                    throw new MetaInstallerException("Could not find Wem Agent configuration tool", "WemAgentComponent", "[INSTALLDIR]AgentConfigurationUtility.exe", -1005, string.Empty);
                }

                // With no parameters the tool is skipped, and the event opened above is left open.
                if (!string.IsNullOrEmpty(wem_agent_params))
                {
                    int returncode = wemCfgWmPkgEvent.ReturnCode = CoreUtilities.RunProcessSync(wem_agent_config_tool, wem_agent_params);
                    // A failed run does not stop the install; the event is closed here and then
                    // closed again below as a success.
                    if (returncode != 0)
                    {
                        AnalyticsSession.Controller.ClosePkgEvent(wemCfgWmPkgEvent, returncode, "failed", false);
                        Log.TraceMsg("Wem Agent configuration tool failed " + returncode.ToString() + ".");
                    }
                    context.AnalyticsEvent = wemCfgWmPkgEvent;
                    // This is cleared even when the tool returned nonzero, so a failed run cannot
                    // be retried from the control panel.
                    NeedsConfiguring = false; // important that this is false, otherwise, control panel will show a configure button to rerun the tool
                    wemCfgWmPkgEvent.Succeeded = true;
                    AnalyticsSession.Controller.ClosePkgEvent(wemCfgWmPkgEvent, returncode, "success", true);
                }
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Initializes the dependencies field
        /// </summary>
        protected override void InitializeDependencies()
        {
            // .NET 4.8 pre-reqs - new versions of the Wem Agent may require this --- and it could become a dependency in future vda releases.
            this.Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }

        /// <summary>
        /// Override to always use install dir
        /// </summary>
        protected override bool UseInstallDir
        {
            // The msi is always installed into the chosen install directory.
            get { return true; }
        }
        #endregion
    }
}
