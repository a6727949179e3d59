/*
 * Defines three selectable groups for Session Recording: agent, player and server. Each group
 * wraps exactly one MSI component, fetched from the shared InstallationManager. Each group exposes
 * its public CommandLineString constant as CommandLineName, and its display text comes from
 * resources.
 */
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.SRComponents.Components;

namespace Obrotro.MetaInstaller.SRComponents.ComponentGroups;

/// <summary>
/// Component group to install Session Recording agent
/// </summary>
public sealed class SRAgentComponentGroup : InstallableComponentGroup
{
    /// <summary>
    /// The public constant lets other code name this group without an instance, and CommandLineName
    /// returns the same value.
    /// </summary>
    public const string CommandLineString = "SRAGENT";

    public SRAgentComponentGroup(InstallationManager manager)
      : base(Resources.ComponentGroupSRAgent,
          Resources.ComponentGroupSRAgentHotkey,
     Resources.ComponentGroupSRAgentDescription,
      manager)
    {
    }

    public override string CommandLineName => CommandLineString;

    /// <summary>
    /// The manager hands out the component, so the group adds the instance the manager holds rather
    /// than creating its own.
    /// </summary>
    protected override void InitializeComponents()
    {
        Components.Add(Manager.GetComponent(typeof(SRAgentComponent)));
    }
}

/// <summary>
/// Component group to install Session Recording player
/// </summary>
public sealed class SRPlayerComponentGroup : InstallableComponentGroup
{
    /// <summary>
    /// Command-line token for the player group, also returned by CommandLineName.
    /// </summary>
    public const string CommandLineString = "SRPLAYER";

    public SRPlayerComponentGroup(InstallationManager manager)
      : base(Resources.ComponentGroupSRPlayer,
          Resources.ComponentGroupSRPlayerHotkey,
     Resources.ComponentGroupSRPlayerDescription,
      manager)
    {
    }

    public override string CommandLineName => CommandLineString;

    protected override void InitializeComponents()
    {
        // The player group holds only SRPlayerComponent; its prerequisites come through that
        // component's own dependencies.
        Components.Add(Manager.GetComponent(typeof(SRPlayerComponent)));
    }
}

/// <summary>
/// Component group to install Session Recording server
/// </summary>
public sealed class SRServerComponentGroup : InstallableComponentGroup
{
    /// <summary>
    /// Command-line token for the server group, also returned by CommandLineName.
    /// </summary>
    public const string CommandLineString = "SRSERVER";

    public SRServerComponentGroup(InstallationManager manager)
      : base(Resources.ComponentGroupSRServer,
          Resources.ComponentGroupSRServerHotkey,
     Resources.ComponentGroupSRServerDescription,
      manager)
    {
    }

    public override string CommandLineName => CommandLineString;

    protected override void InitializeComponents()
    {
        // The server group holds only SRServerComponent, whose dependencies decide whether the web
        // player joins in.
        Components.Add(Manager.GetComponent(typeof(SRServerComponent)));
    }
}
