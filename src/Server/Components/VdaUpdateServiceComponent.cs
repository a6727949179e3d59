/*
 * Describes a service package that ships only as a 64-bit MSI. It depends on the .NET Framework
 * 4.8 component and its own snap-in package, and keeps its settings under a
 * VdaUpdateService\Service registry path. Before an upgrade it stops its Windows service. Unlike
 * many components here, it reports a non-zero uninstall cost.
 */
using System.IO;

using Obrotro.MetaInstaller.Prerequisites;

namespace Obrotro.MetaInstaller.Server.Components
{
    internal sealed class VdaUpdateServiceComponent : ServerMsiComponent
    {
        /// <summary>
        /// Both 32-bit getters return the 64-bit values, so either architecture branch in the base
        /// class resolves to the same upgrade code and x64 package.
        /// </summary>
        protected override string UpgradeCode32 { get { return UpgradeCode64; } }
        protected override string UpgradeCode64 { get { return "{2D50E4DA-2999-4F4F-BF3F-D56CAAC360AF}"; } }
        protected override string MsiPath32 { get { return MsiPath64; } }
        protected override string MsiPath64 { get { return @"Obrotro Desktop Delivery Controller\VdaUpdateService_Service_x64.msi"; } }

        public VdaUpdateServiceComponent(InstallationManager manager)
            : base(manager)
        {
        }

        public override double InstallCost
        {
            get { return 2.47603333333333; }
        }

        public override double ConfigureCost
        {
            get { return 1.96936666666667; }
        }

        public override double UninstallCost
        {
            get
            {
                return 1.16042;
            }
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentVdaUpdateService; }
        }

        /// <summary>
        /// Fill in any dependencies.
        /// </summary>
        protected override void InitializeDependencies()
        {
            Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
            Dependencies.Add(Manager.GetComponent(typeof(VdaUpdateServiceSdkComponent)));
        }

        public override string RegistryConfigurationPath()
        {
            // Path.Combine joins the parts with the platform separator, giving
            // VdaUpdateService\Service on Windows.
            return Path.Combine("VdaUpdateService", "Service");
        }

        /// <summary>
        /// On upgrade, stop the Vda Update Service so that the binaries can be replaced.
        /// </summary>
        public override void PrepareUpgrade()
        {
            CoreUtilities.StopService("ObrotroVdaUpdateService");
        }
    }
}
