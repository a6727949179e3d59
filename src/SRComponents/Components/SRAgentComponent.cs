/*
 * Installs the Session Recording agent MSI, which needs .NET 4.8 and MSMQ. It turns the user's
 * server, protocol and port preferences, plus an optional cloud-authentication mode, into MSI
 * properties. It offers itself only where a VDA of the Avengers release or newer is already
 * present.
 */
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.SRComponents.Components;

public sealed class SRAgentComponent : MsiComponent
{
    /// <summary>
    /// Unlike the other components here, the agent has distinct upgrade codes and packages for
    /// 32-bit and 64-bit.
    /// </summary>
    protected override string UpgradeCode32 => "{9AB2CBDC-2DBE-4D5B-9B57-4643D4E03888}";
    protected override string UpgradeCode64 => "{29F32DAC-69D3-433E-AE8C-F53F0B9F3540}";
    protected override string MsiPath32 => @"Session Recording\SessionRecordingAgent.msi";
    protected override string MsiPath64 => @"Session Recording\SessionRecordingAgentX64.msi";

    public SRAgentComponent(InstallationManager manager) : base(manager)
    { }

    public override string Name => NonLocalizedResources.ComponentSRAgent;

    public override double InstallCost => 14.5687;
    public override double ConfigureCost => 0;
    public override double UninstallCost => 131.5511;

    protected override void InitializeDependencies()
    {
        Dependencies.Add(Manager.GetComponent(typeof(DotNet48Component)));
        Dependencies.Add(Manager.GetComponent(typeof(MsmqComponent)));
    }

    protected override void CalculateMsiParameters(MsiParameters msiParams)
    {
        // Each preference becomes an MSI property only when it is non-empty, so blank entries
        // leave the package's defaults in place.
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRServerNameForAgent))
        {
            msiParams.Append("SESSIONRECORDINGSERVERNAME", InstallationEnvironment.UserPrefs.SRServerNameForAgent);
        }
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRProtocolForAgent))
        {
            msiParams.Append("SESSIONRECORDINGBROKERPROTOCOL", InstallationEnvironment.UserPrefs.SRProtocolForAgent);
        }
        if (!string.IsNullOrEmpty(InstallationEnvironment.UserPrefs.SRPortForAgent))
        {
            msiParams.Append("SESSIONRECORDINGBROKERPORT", InstallationEnvironment.UserPrefs.SRPortForAgent);
        }
        // This flag adds three fixed property values, independent of the server, protocol and port
        // settings above.
        if (InstallationEnvironment.UserPrefs.EnableSRAzureADSupportForAgent)
        {
            msiParams.Append("SESSIONRECORDINGAUTHENTICATION", "Obrotro Cloud");
            msiParams.Append("SESSIONRECORDINGRPC", "Websocket");
            msiParams.Append("SESSIONRECORDINGIDP", "IDP");
        }
        // Base runs after the agent's own properties have been appended.
        base.CalculateMsiParameters(msiParams);
    }

    public override bool CanInstallOnThisMachine()
    {
        // Short-circuit order means the VDA lookup runs only after the base and OS checks pass.
        return base.CanInstallOnThisMachine() && InstallationEnvironment.IsSupportedOS && IsAvengersOrNewerVdaInstalled;
    }

    private static bool IsAvengersOrNewerVdaInstalled
    {
        get
        {
            VdaMetaInstallerComponent vdaComponent = InstallationEnvironment.Manager.GetComponent<VdaMetaInstallerComponent>();
            // A missing component, no installed version, or a version older than Avengers all
            // yield false.
            return vdaComponent != null && vdaComponent.AVersionIsInstalled && vdaComponent.InstalledProductVersion >= ProductVersion.Avengers;
        }
    }
}
