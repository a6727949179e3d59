/*
 * Registers the broker admin service package as an installable MSI component, so the installer can
 * place it after IIS, .NET 8 hosting, URL Rewrite and SQL Express. After installation it supplies
 * switches to its configuration step, and removal skips unconfiguring.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Server.Components;

namespace Obrotro.MetaInstaller.SPA.Components;

public class SPABrokerAdminComponent : MsiComponent
{
    /// <summary>
    /// Both bitnesses resolve to the single 64-bit upgrade code, and MsiPath32 forwards to
    /// MsiPath64 in the same way, so one package serves either architecture.
    /// </summary>
    protected override string UpgradeCode32 => UpgradeCode64;
    protected override string UpgradeCode64 => "{89664593-7269-4875-A4B6-77DA13684F6B}";

    protected override string MsiPath32 => MsiPath64;
    protected override string MsiPath64 => @"Secure Private Access\SpaAdmin.msi";
    public SPABrokerAdminComponent(InstallationManager manager) : base(manager) { }

    public override double InstallCost => 8.6423;

    public override double ConfigureCost => 0;

    public override double UninstallCost => 0;

    public override string Name => NonLocalizedResources.ComponentSPABrokerAdmin;

    protected override void InitializeDependencies()
    {
        Dependencies.Add(Manager.GetComponent<IisComponent>());
        Dependencies.Add(Manager.GetComponent<DotNetHosting8Component>());
        Dependencies.Add(Manager.GetComponent<UrlRewriteComponent>());
        Dependencies.Add(Manager.GetComponent(typeof(SqlExpressComponent)));
    }

    public override string RegistryConfigurationPath()
    {
        return @"Obrotro Access Security\Admin Service";
    }

    protected override string CalculateConfigCommandLineParams()
    {
        // The trailing space separates the two switches. With either preference set the result is
        // "/CONFIGURE_HTTPS /ENABLE_SPA_PORTS"; with neither it stays "/CONFIGURE_HTTPS " with the
        // space.
        string commandParams = "/CONFIGURE_HTTPS" + " ";
        // Either preference alone adds the port switch, so turning on ChangeFirewall also enables
        // the ports.
        if (InstallationEnvironment.UserPrefs.ConfigureSPAPorts || InstallationEnvironment.UserPrefs.ChangeFirewall)
        {
            commandParams += "/ENABLE_SPA_PORTS";
        }
        return commandParams;
    }

    public override void Remove(InstallationContext context)
    {
        // Removal goes straight to RemoveWithoutUnconfigure, so no unconfigure pass runs for this
        // component.
        RemoveWithoutUnconfigure(context);
    }
}
