/*
 * Defines a group that installs two components in order, the web component and then the automated
 * configuration component, lists port 443 and allows Server Core. Its install check refuses five
 * OS values on a server OS and defers everything else to the base check.
 */
using System.Collections.Generic;

using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Server.Components;
using Obrotro.MetaInstaller.Components;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;


namespace Obrotro.MetaInstaller.Server.ComponentGroups
{
    public sealed class WebStudioComponentGroup : InstallableComponentGroup
    {
        public const string CommandLineString = "WEBSTUDIO";

        public override string CommandLineName {  get { return CommandLineString; } }

        /// <summary>
        /// Static, so every WebStudioComponentGroup instance shares this one list, and TcpPorts
        /// returns the same object for all of them.
        /// </summary>
        private static readonly List<string> tcpPorts = new List<string> { "443" };
        public override IList<string> TcpPorts
        {
            get { return tcpPorts; }
        }

        protected override bool CanBeInstalledOnServerCore { get { return true; } }

        public WebStudioComponentGroup(InstallationManager manager) : 
            base(Resources.ComponentGroupWebStudio, Resources.ComponentGroupWebStudioHotkey,
            Resources.ComponentGroupWebStudioDescription, manager)
        {
        }

        protected override void InitializeComponents()
        {
            // The order is kept as written: the web component is added ahead of the automated
            // configuration component.
            Components.Add(Manager.GetComponent<WebStudioComponent>());
            Components.Add(Manager.GetComponent<AutomatedConfigurationComponent>());
        }

        public override bool CanInstallOnThisMachine()
        {
            // On a server OS, WindowsServer2008R2, 2012, 2012R2, Windows10MS and Windows11MS
            // return false; every other case reaches base.CanInstallOnThisMachine.
            if (InstallationEnvironment.IsServerOS)
            {
                if ((InstallationEnvironment.OSVersion == OS.WindowsServer2008R2) ||
                    (InstallationEnvironment.OSVersion == OS.WindowsServer2012) ||
                    (InstallationEnvironment.OSVersion == OS.WindowsServer2012R2) ||
                    (InstallationEnvironment.OSVersion == OS.Windows10MS) ||
                    (InstallationEnvironment.OSVersion == OS.Windows11MS))
                {
                    return false;
                }
            }

            return base.CanInstallOnThisMachine();
        }
    }
}
