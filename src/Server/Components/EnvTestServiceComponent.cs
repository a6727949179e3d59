/*
 * Describes the environment-test service MSI: upgrade codes and MSI paths per architecture, fixed
 * costs and a resource name. It depends on its PowerShell snap-in component, returns a registry
 * configuration path and stops one Windows service before an upgrade.
 */
using System.IO;
using System.ServiceProcess;

using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class EnvTestServiceComponent : ServerMsiComponent
    {
        public EnvTestServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{66EE00B4-D262-0FA5-4F00-4E37355F5FB8}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{481F298C-E223-B858-73FC-3152CD14A35E}"; }
        }

        protected override string MsiPath32
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "EnvTest_Service_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "EnvTest_Service_x64.msi"); }
        }

        public override double InstallCost
        {
            get { return 2.79443333333333; }
        }

        public override double ConfigureCost
        {
            get { return 1.97913333333333; }
        }

        public override double UninstallCost
        {
            // Zero for any finite MsiRatio, so uninstalling carries no cost weight.
            get { return MsiRatio*0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentEnvTestService; }
        }

        #endregion

        protected override void InitializeDependencies()
        {
            // Only the snap-in component is declared, fetched from Manager by type.
            Dependencies.Add(Manager.GetComponent(typeof(EnvTestServiceSDKComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // A relative path whose backslash stays literal because the string is verbatim.
            return @"EnvTest\Service";
        }

        public override void PrepareUpgrade()
        {
            // Only this one service is stopped before an upgrade; the base PrepareUpgrade is not
            // called.
            CoreUtilities.StopService("ObrotroEnvTest");
        }
    }
}
