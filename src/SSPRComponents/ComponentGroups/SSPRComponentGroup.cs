/*
 * Offers Self-Service Password Reset as a selectable group. The group holds the SSPR component and
 * declares TCP port 443 for it.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.SSPRComponents.Components;

namespace Obrotro.MetaInstaller.SSPRComponents.ComponentGroups;

/// <summary>
/// Component group to install user Self-Service Password Reset service
/// </summary>
public sealed class SSPRComponentGroup : InstallableComponentGroup
{
    public const string CommandLineString = "SSPR";

    /// <summary>
    /// TcpPorts returns this same list instance on every call, so changes a caller makes to it
    /// persist in the group.
    /// </summary>
    private readonly List<string> _tcpPorts = ["443"];

    public SSPRComponentGroup(InstallationManager manager)
      : base(Resources.ComponentGroupSSPR,
          Resources.ComponentGroupSSPRHotkey,
     Resources.ComponentGroupSSPRDescription,
      manager)
    {
    }

    public override string CommandLineName => CommandLineString;

    public override IList<string> TcpPorts => _tcpPorts;

    protected override void InitializeComponents()
    {
        // SSPRComponent is the group's only component.
        Components.Add(Manager.GetComponent(typeof(SSPRComponent)));
    }
}
