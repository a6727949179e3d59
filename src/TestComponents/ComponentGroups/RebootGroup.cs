/*
 * Test group that offers the reboot test component under the command-line name REBOOT.
 */
using Obrotro.MetaInstaller.TestComponents.Components;

namespace Obrotro.MetaInstaller.TestComponents.ComponentGroups;

/// <summary>
/// Test reboot component group
/// </summary>
public class RebootGroup : InstallableComponentGroup
{
    /// <summary>
    /// Only a name and a description are passed here, with no hotkey, and the strings are literals
    /// rather than resources.
    /// </summary>
    public RebootGroup(InstallationManager manager) : base("Reboot group", "A test component group to test reboot support", manager)
    {
    }

    public override string CommandLineName => "REBOOT";

    protected override void InitializeComponents()
    {
        Components.Add(Manager.GetComponent(typeof(RebootComponent)));
    }
}
