/*
 * Describes the host service MSI with upgrade codes and paths per architecture, fixed costs and a
 * resource name. It depends on its PowerShell snap-in and the VCRuntimeComponent prerequisite, and
 * returns a registry configuration path. It uses a forced reinstall mode and stops its Windows
 * service before an upgrade.
 */
using System.IO;
using System.ServiceProcess;

using Obrotro.MetaInstaller.UI;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class HostingUnitServiceComponent : ServerMsiComponent
    {
        public HostingUnitServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        protected override string UpgradeCode32
        {
            get { return "{E4192051-68EF-8B9F-D89F-E50769BCD448}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{4368EFE2-F9F1-232E-898E-8EE1F44579DF}"; }
        }

        protected override string MsiPath32
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "Host_Service_x86.msi"); }
        }

        protected override string MsiPath64
        {
            get { return Path.Combine("Obrotro Desktop Delivery Controller", "Host_Service_x64.msi"); }
        }

        public override double InstallCost
        {
            get { return 6.6229333333333333; }
        }

        public override double ConfigureCost
        {
            get { return 2.0067333333333333; }
        }

        public override double UninstallCost
        {
            get { return MsiRatio*0.0; }
        }

        #region IComponent Members

        public override string Name
        {
            get { return NonLocalizedResources.ComponentHostingUnitService; }
        }

        protected override string ReinstallMode
        {
            // The same REINSTALLMODE letters as the machine-creation service: a forces every file,
            // m and u rewrite machine and user registry data, and s reinstalls shortcuts.
            get { return "amus"; }
        }

        #endregion

        protected override void InitializeDependencies()
        {
            // The snap-in component is added first, then the runtime prerequisite; both are
            // fetched from Manager by type.
            Dependencies.Add(Manager.GetComponent(typeof (HostingUnitServiceSDKComponent)));

            Dependencies.Add(Manager.GetComponent(
                typeof(Prerequisites.VCRuntimeComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // A relative path; the verbatim string keeps the single backslash literal.
            return @"Host\Service";
        }

        public override void PrepareUpgrade()
        {
            // Stops the one service before an upgrade without calling the base PrepareUpgrade.
            CoreUtilities.StopService("ObrotroHostService");
        }
    }
}
