/*
 * Installs the configuration sync service from separate x64 and x86 packages, with no prerequisite
 * components. The service is stopped before an upgrade.
 */
using System.Security.Permissions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.ServerComponents.Components;

public sealed class ConfigurationSyncComponent : ServerMsiComponent
{
    /// <summary>
    /// Each architecture has its own package and upgrade code, so the base picks the pair matching
    /// the machine.
    /// </summary>
    protected override string MsiPath64 => @"Obrotro Desktop Delivery Controller\ConfigSync_Service_x64.msi";

    protected override string MsiPath32 => @"Obrotro Desktop Delivery Controller\ConfigSync_Service_x86.msi";

    protected override string UpgradeCode64 => "{2CF55B7A-D7C4-4123-B421-0EFA5ECBADFF}";

    protected override string UpgradeCode32 => "{F6F733E4-3CFC-4857-8A0B-8A80055BDE76}";

    public override string Name => NonLocalizedResources.ComponentCSS;

    public override double InstallCost => 3.6;

    public override double UninstallCost => 1.6;

    public override double ConfigureCost => 0.8;

    public ConfigurationSyncComponent(InstallationManager manager) : base(manager)
    {
    }

    /// <summary>
    /// The sync service needs nothing else installed first.
    /// </summary>
    protected override void InitializeDependencies()
    {
        // No dependencies.
    }

    /// <summary>
    /// Runs before an upgrade. ObrotroConfigSyncService is stopped first, so it is not running
    /// while its package is replaced.
    /// </summary>
    public override void PrepareUpgrade()
    {
        CoreUtilities.StopService("ObrotroConfigSyncService");
    }
}
