/*
 * Installs the broker runtime service package as an MSI component after IIS, .NET 8 hosting, URL
 * Rewrite and SQL Express. It passes HTTPS and optional port switches to its configuration step,
 * and removes without unconfiguring first.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.SPA.Components;

public class SPABrokerRuntimeComponent : MsiComponent
{
    /// <summary>
    /// The 32-bit upgrade code and MSI path forward to the 64-bit values, so the same package is
    /// chosen on either architecture.
    /// </summary>
    protected override string UpgradeCode32 => UpgradeCode64;
    protected override string UpgradeCode64 => "{E6720EE7-328C-4CB4-AC47-26DF6134B9D6}";

    protected override string MsiPath32 => MsiPath64;
    protected override string MsiPath64 => @"Secure Private Access\SpaRuntime.msi";

    public SPABrokerRuntimeComponent(InstallationManager manager) : base(manager) { }

    public override double InstallCost => 8.6423;

    public override double ConfigureCost => 0;

    public override double UninstallCost => 0;

    public override string Name => NonLocalizedResources.ComponentSPABrokerRuntime;

    protected override void InitializeDependencies()
    {
        Dependencies.Add(Manager.GetComponent<IisComponent>());
        Dependencies.Add(Manager.GetComponent<DotNetHosting8Component>());
        Dependencies.Add(Manager.GetComponent<UrlRewriteComponent>());
        Dependencies.Add(Manager.GetComponent(typeof(SqlExpressComponent)));
    }

    public override string RegistryConfigurationPath()
    {
        return @"Obrotro Access Security\Runtime Service";
    }

    protected override string CalculateConfigCommandLineParams()
    {
        // Keep the trailing space: it separates the switches when "/ENABLE_SPA_PORTS" is appended,
        // giving "/CONFIGURE_HTTPS /ENABLE_SPA_PORTS".
        string commandParams = "/CONFIGURE_HTTPS" + " ";
        // Setting either ConfigureSPAPorts or ChangeFirewall is enough to add the port switch.
        if (InstallationEnvironment.UserPrefs.ConfigureSPAPorts || InstallationEnvironment.UserPrefs.ChangeFirewall)
        {
            commandParams += "/ENABLE_SPA_PORTS";
        }
        return commandParams;
    }

    public override void Remove(InstallationContext context)
    {
        // Removal skips the unconfigure step and calls RemoveWithoutUnconfigure directly.
        RemoveWithoutUnconfigure(context);
    }
}
