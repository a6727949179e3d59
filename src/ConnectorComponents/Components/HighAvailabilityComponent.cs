/*
 * Installs the broker service MSI in high-availability mode as a shared server component. It
 * refuses to install wherever any version of the server metainstaller component is present. It
 * appends MSI properties that enable the high-availability service and keep the broker service
 * itself off. Configure and Remove pass the HACONFIGTOOL argument to the base configure and
 * unconfigure steps, and six other components are registered as dependencies.
 */
using System;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.ServerComponents.Components;

namespace Obrotro.MetaInstaller.ConnectorComponents.Components
{
    internal sealed class HighAvailabilityComponent : ServerMsiComponent
    {
        #region MsiComponent Members

        protected override string UpgradeCode32
        {
            get { return "{4C35AF97-684D-4B21-8E00-14E2200BDBDC}"; }
        }

        protected override string UpgradeCode64
        {
            get { return "{DCD61024-BE72-49C9-B21A-D53C641B722B}"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\Broker_Service_x86.msi"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\Broker_Service_x64.msi"; }
        }

        public HighAvailabilityComponent(InstallationManager manager) : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 6.6328125; }
        }

        public override double ConfigureCost
        {
            get { return 2.1139125; }
        }

        public override double UninstallCost
        {
            get { return 1.92882; }
        }

        public override bool IsShared
        {
            get { return true; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentHighAvailabilityService; }
        }

        /// <summary>
        /// These are Windows Installer REINSTALLMODE letters: a reinstalls all files regardless of
        /// version, m and u rewrite machine and user registry entries, and s reinstalls shortcuts.
        /// </summary>
        protected override string ReinstallMode
        {
            get { return "amus"; }
        }

        protected override void InitializeDependencies()
        {
            // The runtime dependency is requested by the abstract VCRuntimeComponent type rather
            // than by a concrete subclass.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(SqlLocalDB)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationSyncComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(ConfigurationServiceSDKComponent)));
            Dependencies.Add(Manager.GetComponent(typeof(StormSdkComponent)));
        }

        #endregion

        #region ServerComponent Members

        public override string RegistryConfigurationPath()
        {
            return @"Broker\Service";
        }

        #endregion

        #region IInstallableComponent Members

        public override bool CanInstallOnThisMachine()
        {
            // Defaults to false, so when no manager exists or the lookup throws, the server check
            // does not block installation and only the base result decides.
            bool bServerAVersionInstalled = false;
            try
            {
                if (InstallationEnvironment.Manager != null)
                {
                    bServerAVersionInstalled = InstallationEnvironment.Manager.GetComponent<ServerMetaInstallerComponent>().AVersionIsInstalled;
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Error detecting Any Version of Server metainstaller: {0}", ex);
            }

            // With a server metainstaller of any version installed, this returns false even when
            // the base checks pass.
            return base.CanInstallOnThisMachine() && (!bServerAVersionInstalled); 
        }
        #endregion


        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
                     
            // The two properties are appended after the base parameters.
            base.CalculateMsiParameters(msiParams);
            msiParams.Append("INSTALL_HIGH_AVAILABILITY_SERVICE", "1");
            // Should not install Broker seprately
            msiParams.Append("INSTALL_BROKER_SERVICE", "0");
        }

        public override void Configure(InstallationContext context)
        {
            base.Configure(context, "HACONFIGTOOL");
        }

        public override void Remove(InstallationContext context)
        {
            // Unconfigures with the same tool argument that Configure uses, then removes the
            // package through RemoveWithoutUnconfigure.
            Unconfigure("HACONFIGTOOL");
            RemoveWithoutUnconfigure(context);
        }
    }
}
