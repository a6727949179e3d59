/*
 * Describes a server MSI plug-in with distinct 32- and 64-bit upgrade codes and packages; its only
 * dependency is the .NET Framework 4.8 component. It keeps the base class behaviour for
 * configuration, upgrade and the install gate, and reports zero uninstall cost.
 */
using System.ServiceProcess;

using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class WakeOnLanComponent : ServerMsiComponent
    {
        protected override string UpgradeCode32 { get { return "{7305675C-6A0C-4000-FFFF-FFFF03008B1C}"; } }
        protected override string UpgradeCode64 { get { return "{13A19B27-9D74-4619-FFFF-FFFFCB486012}"; } }
        protected override string MsiPath32 { get { return @"Obrotro Desktop Delivery Controller\ConfigMgr_WOL_Plugin_x86.msi"; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\ConfigMgr_WOL_Plugin_x64.msi"; } }

        public WakeOnLanComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 0.537033333333333; }
        }

        public override double ConfigureCost
        {
            get { return 0.00166666666666667; }
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentWakeOnLan; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
            // Lists DotNet48Component as a dependency; that prerequisite runs its installer only
            // when its own registry check fails.
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        }
    }
}
