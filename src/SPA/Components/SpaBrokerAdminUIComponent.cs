/*
 * Wraps the admin UI package as an MSI component. One upgrade code and one package path serve both
 * bitnesses, since the 32-bit members forward to the 64-bit ones.
 */
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SPA.Components;

public class SPABrokerAdminUIComponent : MsiComponent
{
    protected override string UpgradeCode32 => UpgradeCode64;
    protected override string UpgradeCode64 => "{D25482D1-BB37-4E71-B863-F7F98C31CE14}";

    protected override string MsiPath32 => MsiPath64;

    protected override string MsiPath64 => @"Secure Private Access\SpaAdminUi.msi";

    public SPABrokerAdminUIComponent(InstallationManager manager) : base(manager) { }

    public override double InstallCost => 8.6423;

    public override double ConfigureCost => 0;

    public override double UninstallCost => 0;

    public override string Name => NonLocalizedResources.ComponentSPABrokerAdminUI;

    /// <summary>
    /// Empty on purpose: the UI package pulls in no prerequisite components of its own.
    /// </summary>
    protected override void InitializeDependencies()
    {
    }
}
