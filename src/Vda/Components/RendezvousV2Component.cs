/*
 * Represents a component with no MSI whose installed state is a DWORD flag under a setup key in
 * the machine registry. Install writes the flag as 1, Remove deletes it, and AlreadyInstalled
 * reads it back. Configure runs the broker agent configuration tool with the user's proxy setting,
 * and the port when one is given, before handing over to the base class. Registry errors are
 * swallowed in all three, so a read or write that fails leaves the component reading as not
 * installed.
 */
using System;
using Microsoft.Win32;

namespace Obrotro.MetaInstaller.Vda.Components
{
    public sealed class RendezvousV2Component : VdaMsiComponent
    {
        /// <summary>
        /// Both architectures share the 64-bit upgrade code and the placeholder package path.
        /// </summary>
        protected override string UpgradeCode32 => UpgradeCode64;
        protected override string UpgradeCode64 => "{4C22F6E4-1AF0-4147-BBAD-5742C123D15D}";
        protected override string MsiPath32 => MsiPath64;
        protected override string MsiPath64 => "NO MSI";

        public override string Name => Properties.NonLocalizedResources.ComponentRendezvousV2;

        public override double InstallCost => 0.5;

        public override double ConfigureCost => 3.1243;

        public override double UninstallCost => 0;

        /// <summary>
        /// Is this component helper optional during Core Install?
        /// </summary>
        public override bool IsOptionalComponent => true;

        public RendezvousV2Component(InstallationManager manager)
            : base(manager)
        {
        }

        public override bool AlreadyInstalled
        {
            get
            {
                try
                {
                    // OpenSubKey returns null when the key is absent, and that case falls through
                    // to false.
                    RegistryKey subkey = Registry.LocalMachine.OpenSubKey("Software\\Obrotro\\XenDesktopSetup");

                    if (subkey is not null)
                    {
                        // Unboxing to int throws if the value is missing or is not a DWORD. The
                        // empty catch turns that into false, so only a stored 1 counts as
                        // installed.
                        if ((int)subkey.GetValue("Rendezvous V2 Component") == 1)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception) { }

                return false;
            }
        }

        /// <summary>
        /// Any version counts as present exactly when the flag reads 1.
        /// </summary>
        public override bool AVersionIsInstalled => AlreadyInstalled;

        public override void Install(InstallationContext context)
        {
            // Skips the write when the flag already reads 1.
            if (AlreadyInstalled)
                return;

            try
            {
                // CreateSubKey opens the key, or creates it if absent, so the write also works on
                // a machine where the key never existed.
                RegistryKey subkey = Registry.LocalMachine.CreateSubKey("Software\\Obrotro\\XenDesktopSetup", RegistryKeyPermissionCheck.ReadWriteSubTree);
                subkey?.SetValue("Rendezvous V2 Component", 1, RegistryValueKind.DWord);
            }
            catch (Exception) { }
        }

        public override void Configure(InstallationContext context)
        {
            Log.TraceMsg("Entering Configure() for RendezvousV2Component.");

            // With no proxy setting the tool is not run, but the base Configure below still runs.
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.RendezvousProxyConfig))
            {
                // The value is wrapped in quotes and embedded quotes are escaped as
                // backslash-quote. For example, a proxy value a"b gives /ExecutionMode:configure
                // /Proxy_Config "a\"b".
                string configArgs = "/ExecutionMode:configure /Proxy_Config " + string.Format("\"{0}\"", InstallationEnvironment.UserPrefs.RendezvousProxyConfig.Replace("\"", "\\\""));

                if (InstallationEnvironment.UserPrefs.WcfPort is not null)
                {
                    // With a WcfPort of 8080, the arguments end in " /PORTNUMBER:8080".
                    configArgs += " /PORTNUMBER:" + InstallationEnvironment.UserPrefs.WcfPort;
                }

                ConfigUtilities.ExecuteBrokerAgentConfigurationTool(configArgs);
            }

            base.Configure(context);
        }

        public override bool IsReconfigurable()
        {
            return true;
        }

        public override void Remove(InstallationContext context)
        {
            // There is nothing to delete unless the flag reads 1.
            if (!AlreadyInstalled)
                return;

            try
            {
                // CreateSubKey returns a writable key. DeleteValue throws if the value has gone
                // meanwhile, and the empty catch absorbs that.
                RegistryKey subkey = Registry.LocalMachine.CreateSubKey("Software\\Obrotro\\XenDesktopSetup", RegistryKeyPermissionCheck.ReadWriteSubTree);
                subkey?.DeleteValue("Rendezvous V2 Component");
            }
            catch (Exception) { }
        }

        protected override void InitializeDependencies()
        {
            // No MSI so no Dependencies necessary
        }
    }
}
