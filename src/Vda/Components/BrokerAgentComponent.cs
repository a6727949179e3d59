/*
 * Declares the Broker Agent MSI component and the command line for its configuration step.
 * Configure first builds an argument string from the user preferences and a static MCS flag. It
 * then hands that string to the external configuration tool, and only afterwards calls the base
 * Configure. Because ConfigureBrokerAgent and McsProvidedSelected are static, every caller shares
 * the MCS choice, and the choice has to be set before configuration runs. Dependencies are .NET
 * 4.8 and the VC runtime, plus the 32-bit runtime on 64-bit machines.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Vda.Components
{
    /// <summary>
    /// Installable Component for Broker Agent. (Cares about WCF agent port and Agent controllers specification in DDC)
    /// </summary>
    public sealed class BrokerAgentComponent : VdaMsiComponent
    {
        /// <summary>
        /// Used for configuring BrokerAgent to initialize the wizard page to default value
        /// </summary>
        private static bool _mcsProvidedSelected = false;

        protected override string UpgradeCode32
        {
            get { return UpgradeCode64; }
        }

        protected override string UpgradeCode64
        {
            get { return "{BAF5CDCA-ED04-4FD6-B1CC-33BFEFAE3B5E}"; }
        }

        protected override string MsiPath32
        {
            get { return MsiPath64; }
        }

        protected override string MsiPath64
        {
            get { return @"Virtual Desktop Components\BrokerAgent_x64.msi"; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentBrokerAgent; }
        }

        /// <summary>
        /// In the standard MSI REINSTALLMODE letters, a forces every file to be reinstalled, m
        /// rewrites machine registry data, u rewrites user registry data and s reinstalls
        /// shortcuts.
        /// </summary>
        protected override string ReinstallMode
        {
            //reinstall must set SYSTEM ExecutionMode to create BrokerAgent.exe.config during reinstall
            get { return "amus"; }
        }

        public override double InstallCost
        {
            get { return 21.9059103448276; /* Seconds */ }
        }

        public override double ConfigureCost
        {
            get { return 3.1243000000000; /* Seconds */ }
        }

        public override double UninstallCost
        {
            get { return 9.0189000000000; /* Seconds */ }
        }
        // Getter and Setter for MCS Flag
        public static bool McsProvidedSelected
        {
            // Reads the shared static field, so any instance or static caller sees the same value.
            get { return _mcsProvidedSelected; }
            set { _mcsProvidedSelected = value; }
        }
        public BrokerAgentComponent(InstallationManager manager) : base(manager) { }

        /// <summary>
        /// Always true, so this component can go through a configure pass again after it is
        /// installed.
        /// </summary>
        public override bool IsReconfigurable()
        {
            return true;
        }

        /// <summary>
        /// The external tool runs before base.Configure; if it throws, base.Configure is never
        /// reached.
        /// </summary>
        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for BrokerAgentComponent.");
            ConfigureBrokerAgent();
            base.Configure(context);
        }

        /// <summary>
        /// configure brokeragent after install
        /// </summary>
        public static void ConfigureBrokerAgent()
        {
            // The string always starts with the configure execution mode and a trailing space, so
            // each later switch can simply be appended.
            string executionMode = "/ExecutionMode:" + "configure" + " ";
            // Controller sources are tried in order: the MCS flag, then ControllerNames, then
            // FarmGuid, and at most one of them is written. With MCS selected, the switch becomes
            // /CONTROLLERS:" " with a single quoted space.
            if(McsProvidedSelected)
            {
                executionMode = executionMode + "/CONTROLLERS:" + "\" \"" + " ";
            }
            else if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
                // Quotes inside the names are removed before wrapping, so the value stays one
                // quoted argument. For example, a"b c becomes /CONTROLLERS:"ab c" followed by a
                // space.
                executionMode = executionMode + "/CONTROLLERS:" + "\"" + InstallationEnvironment.UserPrefs.ControllerNames.Replace("\"", string.Empty) + "\"" + " ";
            }
            else if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.FarmGuid))
            {
                // Braces are trimmed from both ends, so {1234-ABCD} becomes /SITE_GUID:1234-ABCD
                // followed by a space.
                executionMode = executionMode + "/SITE_GUID:" + InstallationEnvironment.UserPrefs.FarmGuid.Trim('{', '}') + " ";
            }


            // Exactly one firewall switch is always written, either TRUE or FALSE, depending on
            // ChangeFirewall.
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
                executionMode = executionMode + "/ENABLE_FIREWALL_PORT:TRUE" + " ";
            else
                executionMode = executionMode + "/ENABLE_FIREWALL_PORT:FALSE" + " ";

            // The port switch comes last and has no trailing space; it is omitted entirely when
            // WcfPort is null. For example, with no MCS flag or controllers, GUID {G}, firewall
            // off and port 80, the result is /ExecutionMode:configure /SITE_GUID:G
            // /ENABLE_FIREWALL_PORT:FALSE /PORTNUMBER:80
            if (InstallationEnvironment.UserPrefs.WcfPort.HasValue)
            {
                executionMode = executionMode + "/PORTNUMBER:" + InstallationEnvironment.UserPrefs.WcfPort.ToString();
            }

            ConfigUtilities.ExecuteBrokerAgentConfigurationTool(executionMode);
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            // On 64-bit machines the 32-bit VC runtime is required in addition to the native one.
            if (InstallationEnvironment.IsX64())
            {
                Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
            }
        }

        /// <summary>
        /// Returning true makes the base class take the install directory into account for this
        /// package.
        /// </summary>
        protected override bool UseInstallDir { get { return true; } }
    }
}
