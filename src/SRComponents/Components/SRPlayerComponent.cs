/*
 * Installs the Session Recording player from its x86 package on every architecture. It requires
 * .NET 4.8 and the 32-bit VC runtime, and it installs only on Windows 10 or later.
 */
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SRComponents.Components;

public sealed class SRPlayerComponent : MsiComponent
{
    protected override string UpgradeCode32 => "{A0DECBE8-385A-438E-8620-012C3E4D8FB1}";
    protected override string UpgradeCode64 => UpgradeCode32;
    protected override string MsiPath32 => @"x86\Session Recording\SessionRecordingPlayer.msi";
    protected override string MsiPath64 => MsiPath32;
    /// <summary>
    /// The path always joins the layout root with the x86 package, whatever the machine's bitness.
    /// </summary>
    protected override string MsiPath { get { return Path.Combine(InstallationEnvironment.LayoutRoot, MsiPath32); } }

    public SRPlayerComponent(InstallationManager manager) : base(manager)
    { }

    public override string Name => NonLocalizedResources.ComponentSRPlayer;

    public override double InstallCost => 3.6774;
    public override double ConfigureCost => 0.001;
    public override double UninstallCost => 2.0804;

    protected override void InitializeDependencies()
    {
        Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        // The 32-bit runtime matches the x86-only package above.
        Dependencies.Add(Manager.GetComponent(typeof(VCRuntimeComponent32)));
    }

    public override bool CanInstallOnThisMachine()
    {
        // Relies on the OS enum ordering: any value at or above Windows10 passes.
        return base.CanInstallOnThisMachine() && InstallationEnvironment.OSVersion >= OS.Windows10;
    }
}
