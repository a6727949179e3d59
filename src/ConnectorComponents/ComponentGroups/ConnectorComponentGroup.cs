/*
 * Groups the connector proxy and high-availability components under the CONNECTORSERVICE
 * command-line name and reports TCP port 80 as the group's port.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.ConnectorComponents.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.ConnectorComponents.ComponentGroups
{
    public sealed class ConnectorComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "CONNECTORSERVICE";

        public ConnectorComponentGroup(InstallationManager manager)
            : base(Resources.ComponentGroupConnectorService, Resources.ComponentGroupConnectorServiceHotkey,
                Resources.ComponentGroupConnectorServiceDescription, manager)
        {
        }

        public const string DefaultConnectorDeliveryControllerPortNumber = "80";

        /// <summary>
        /// Holds the default port as a string; the getter returns this same list instance each
        /// time, not a copy.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string>() { DefaultConnectorDeliveryControllerPortNumber };

        public override string CommandLineName
        {
            get { return CommandLineString; }
        }

        public override IList<string> TcpPorts
        {
            get { return _tcpPorts; }
        }

        protected override void InitializeComponents()
        {
            // Components are added in this order, with the proxy first and the high-availability
            // service second.
            Components.Add(Manager.GetComponent(typeof(ConnectorXaXdComponent)));
            Components.Add(Manager.GetComponent(typeof(HighAvailabilityComponent)));
        }
    }
}
