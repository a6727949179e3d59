/*
 * Installs the Session Recording web player from its x64 package, only on server OSes, with no
 * prerequisites of its own. SRServerComponent pulls it in as a dependency.
 */
using System.IO;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SRComponents.Components;

public sealed class SRWebPlayerComponent : MsiComponent
{
    protected override string UpgradeCode64 => "{45EC5577-5B5F-4006-B856-D4E2A0D5DF3A}";
    /// <summary>
    /// Although the 32-bit upgrade code is distinct, MsiPath32 and MsiPath below both resolve to
    /// the x64 package.
    /// </summary>
    protected override string UpgradeCode32 => "{BDB5E732-40FE-48A2-B5BE-A9E5F75E7AD2}";
    protected override string MsiPath64 => @"x64\Session Recording\SessionRecordingWebPlayer.msi";
    protected override string MsiPath32 => MsiPath64;
    /// <summary>
    /// Always joins the layout root with the x64 package path.
    /// </summary>
    protected override string MsiPath { get { return Path.Combine(InstallationEnvironment.LayoutRoot, MsiPath64); } }

    public SRWebPlayerComponent(InstallationManager manager) : base(manager)
    { }

    public override string Name => NonLocalizedResources.ComponentSRWebPlayer;

    public override double InstallCost => 3.6774;
    public override double ConfigureCost => 0.001;
    public override double UninstallCost => 2.0804;

    protected override void InitializeDependencies()
    {
    }

    protected override void CalculateMsiParameters(MsiParameters msiParams)
    {
        // Adds nothing of its own; the base computes all MSI properties.
        base.CalculateMsiParameters(msiParams);
    }

    public override bool CanInstallOnThisMachine()
    {
        // Non-server editions fail here before the base check runs.
        return CoreUtilities.IsServerOS && base.CanInstallOnThisMachine();
    }
}
