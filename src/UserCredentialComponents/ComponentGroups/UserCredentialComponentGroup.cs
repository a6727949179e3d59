/*
 * Offers the user credential service as a selectable group that declares TCP port 80. It narrows
 * the base install check on server OSes: several older server versions, plus the two multi-session
 * desktop editions, are excluded outright.
 */
using System.Collections.Generic;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.UserCredentialComponents.ComponentGroups;

/// <summary>
/// Component group to install user credential service
/// </summary>
public sealed class UserCredentialComponentGroup : InstallableComponentGroup
{
    public const string CommandLineString = "USERCREDENTIALSERVICE";
    /// <summary>
    /// Returned by TcpPorts as this same instance on every call.
    /// </summary>
    private readonly List<string> _tcpPorts = ["80"];

    public UserCredentialComponentGroup(InstallationManager manager)
      : base(Resources.ComponentGroupUserCredentialService,
          Resources.ComponentGroupUserCredentialServiceHotkey,
     Resources.ComponentGroupUserCredentialServiceDescription,
      manager)
    {
    }

    public override string CommandLineName => CommandLineString;

    public override IList<string> TcpPorts => _tcpPorts;

    protected override void InitializeComponents()
    {
        // The component type is fully qualified because its namespace is not imported here.
        Components.Add(Manager.GetComponent(typeof(UserCredential.Components.UserCredentialService)));
    }

    /// <summary>
    /// Override the can install on this machine 
    /// </summary>
    public override bool CanInstallOnThisMachine()
    {
        // Client editions defer entirely to the base check.
        if (!InstallationEnvironment.IsServerOS)
        {
            return base.CanInstallOnThisMachine();
        }

        // On a server OS the listed versions are always rejected. For example, Windows Server 2012
        // R2 returns false even when the base would allow it, while any unlisted version falls
        // through to the base check.
        switch (InstallationEnvironment.OSVersion)
        {
            case OS.WindowsServer2008R2:
            case OS.WindowsServer2012:
            case OS.WindowsServer2012R2:
            case OS.Windows10MS:
            case OS.Windows11MS:
                return false;
            default:
                return base.CanInstallOnThisMachine();
        }
    }
}
