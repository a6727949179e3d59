/*
 * Defines the SecurePrivateAccess install group. It adds three SPA broker components in a fixed
 * order (runtime, admin, admin UI) and reports two TCP ports. It also applies an OS gate in front
 * of the base installability check.
 */
using System.Collections.Generic;

using Obrotro.MetaInstaller.SPA.Components;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SPA.ComponentGroups
{
    public sealed class SPABrokerComponentGroup : InstallableComponentGroup
    {
        internal const string DefaultSPARuntimePort = "443";

        internal const string DefaultSPAAdminPort = "4443";

        public override IList<string> TcpPorts => _tcpPorts;

        public override string CommandLineName => "SecurePrivateAccess";

        /// <summary>
        /// TcpPorts returns this list directly, holding 443 then 4443. UdpPorts is not overridden
        /// here, so its value comes from the base class.
        /// </summary>
        private readonly List<string> _tcpPorts = new List<string>
        {
            DefaultSPARuntimePort,
            DefaultSPAAdminPort
        };

        public SPABrokerComponentGroup(InstallationManager manager)
            : base(
                NonLocalizedResources.ComponentGroupSPA,
                Resources.ComponentGroupSPAHotkey,
                Resources.ComponentGroupSPADescription,
                manager)
        {
        }
        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.SPA.Components.SPABrokerRuntimeComponent)));
            Components.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.SPA.Components.SPABrokerAdminComponent)));
            Components.Add(Manager.GetComponent(typeof(Obrotro.MetaInstaller.SPA.Components.SPABrokerAdminUIComponent)));
        }

        /// <summary>
        /// On a non-server OS the base check alone decides, so the Windows10MS and Windows11MS
        /// tests only matter when IsServerOS is true. On a server OS, the five listed versions
        /// return false without calling the base. Any other server version still goes through
        /// base.CanInstallOnThisMachine.
        /// </summary>
        public override bool CanInstallOnThisMachine()
        {
            if (!InstallationEnvironment.IsServerOS)
            {
                return base.CanInstallOnThisMachine();
            }
            //Not allow to install on Windows 2008 R2 / Server 2012 R2 / Server 2012 / Windows 10 & Windows 11
            if (InstallationEnvironment.OSVersion == OS.WindowsServer2008R2 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012 ||
                InstallationEnvironment.OSVersion == OS.WindowsServer2012R2 ||
                InstallationEnvironment.OSVersion == OS.Windows10MS ||
                InstallationEnvironment.OSVersion == OS.Windows11MS)
            {
                return false;
            }
            return base.CanInstallOnThisMachine();
        }
    }
}
