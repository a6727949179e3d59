/*
 * Installs the XaXd proxy MSI as a shared server component on server editions of Windows Server
 * 2012 or later, with .NET Framework 4.8 as a dependency. When the running product is Connector,
 * it passes PROXY=BROKER to the MSI; otherwise the MSI runs without that property. Configuration
 * passes a command line built from the user's controller names, connector port and firewall
 * choice.
 */
using System.IO;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.ServerComponents.Components;

namespace Obrotro.MetaInstaller.ConnectorComponents.Components
{
    public sealed class ConnectorXaXdComponent : ServerMsiComponent
    {
        #region Constructor

        public ConnectorXaXdComponent(InstallationManager manager)
            : base(manager)
        {
        }

        #endregion

        #region MsiComponent Members

        protected override string UpgradeCode64
        {
            get { return "{9A9E571D-5992-4132-BA3C-FA80F0CD7B08}"; }
        }

        protected override string UpgradeCode32
        {
            get { return "{A4DBCC7F-5F8F-4093-A18C-0ADF74B1E737}"; }
        }

        protected override string MsiPath64
        {
            get { return @"Obrotro Desktop Delivery Controller\XaXdProxy_x64.msi"; }
        }

        protected override string MsiPath32
        {
            get { return @"Obrotro Desktop Delivery Controller\XaXdProxy_x86.msi"; }
        }

        public override string Name
        {
            get { return NonLocalizedResources.ComponentConnectorXaXdProxy; }
        }

        public override double InstallCost
        {
            get { return 2.01808; }
        }

        public override double ConfigureCost
        {
            get { return 1.8351; }
        }

        public override double UninstallCost
        {
            get { return 1.16042; }
        }

        /// <summary>
        /// All three must hold: the base checks, a server edition of Windows, and an OS version at
        /// least Windows Server 2012. A client OS fails regardless of its version.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            return base.CanInstallOnThisMachine() && CoreUtilities.IsServerOS && (InstallationEnvironment.OSVersion >= OS.WindowsServer2012);
        }

        public override bool IsShared
        {
            get { return true; }
        }

        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }

        protected override void CalculateMsiParameters(MsiParameters msiParams)
        {
            // For connector build, should specifies the set feature MSI properties to "PROXY=BROKER",
            // for DDC build(i.e. support the AOT scenario, install via PVS image, the "BROKER" will be installed),
            // should not specifies the set feature MSI properties, as the DDC would install it.
            if (Equals(InstallationEnvironment.Manager.ProductName, ProductName.Connector))
            {
                msiParams.Append("PROXY", "BROKER");
            }

            base.CalculateMsiParameters(msiParams);
        }

        #endregion

        #region ServerComponent Members

        /// <summary>
        /// Relative name handed to the ServerComponent base as this component's configuration path.
        /// </summary>
        public override string RegistryConfigurationPath()
        {
            return "XaXdCloudProxy";
        }

        protected override string CalculateConfigCommandLineParams()
        {
            // The arguments follow a fixed order: /INSTALL, optional /CONTROLLERS,
            // /TRUSTAPIPORTNUMBER, optional /CONFIGUREFIREWALL, then /LOGFILE. Each one except the
            // last is followed by a space.
            string commandLineParams = string.Empty;
            commandLineParams += "/INSTALL ";
            if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.ControllerNames))
            {
                string controllerNames = string.Empty;
                // Space-separated names become a comma list, so "ddc1 ddc2" gives
                // /CONTROLLERS:"ddc1,ddc2". Two spaces in a row produce an empty entry, giving
                // "ddc1,,ddc2".
                foreach (string controller in InstallationEnvironment.UserPrefs.ControllerNames.Split(' '))
                {
                    controllerNames += controller + ",";
                }

                // Drops the comma left after the final name.
                controllerNames = controllerNames.TrimEnd(',');
                commandLineParams += "/CONTROLLERS:\"" + controllerNames + "\" ";
            }

            // The port is inserted as given, even when empty. With port 80 and the firewall change
            // on, the tail reads /TRUSTAPIPORTNUMBER:80 /CONFIGUREFIREWALL /LOGFILE
            // "<DefaultLogPath>\XAXDProxy.csv".
            commandLineParams += "/TRUSTAPIPORTNUMBER:" + InstallationEnvironment.UserPrefs.ConnectorPort + " ";
            if (InstallationEnvironment.UserPrefs.ChangeFirewall)
            {
                commandLineParams += "/CONFIGUREFIREWALL ";
            }

            commandLineParams += "/LOGFILE \"" + Path.Combine(Log.DefaultLogPath, "XAXDProxy.csv") + "\"";
            return commandLineParams;
        }

        #endregion
    }
}
