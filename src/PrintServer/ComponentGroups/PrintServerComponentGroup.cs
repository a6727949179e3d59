/*
 * Defines the installable group for the print server role, with two TCP ports, a command-line name
 * and two member components taken from the manager's registry. Whether the group can install is
 * decided entirely by the printing server role component's own check, and the base group check is
 * never called.
 */
using System.Collections.Generic;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.PrintServer.Components;
using Obrotro.MetaInstaller.Properties;

using Unity;

namespace Obrotro.MetaInstaller.PrintServer.ComponentGroups
{
    public sealed class PrintServerComponentGroup : InstallableComponentGroup
    {
        internal const string DefaultUpsDataPort = "7229";
        internal const string DefaultUpsWebPort = "8080";
        /// <summary>
        /// Built from the two constants above, so the data port comes first and the web port second
        /// in the list that TcpPorts returns.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string> { DefaultUpsDataPort, DefaultUpsWebPort };
        public override IList<string> TcpPorts => _tcpPorts;

        public override string CommandLineName => "PRINTSERVER";

        public PrintServerComponentGroup(InstallationManager manager) :
            base(Resources.ComponentGroupPrintServer, Resources.ComponentGroupPrintServerHotkey,
                Resources.ComponentGroupPrintServerDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent<CDFComponent>());
            Components.Add(Manager.GetComponent<PrintServerComponent>());
        }

        public override bool CanInstallOnThisMachine()
        {
            return InstallationEnvironment.Manager.GetComponent<PrintingServerRoleComponent>().CanInstallOnThisMachine();
        }
    }
}
