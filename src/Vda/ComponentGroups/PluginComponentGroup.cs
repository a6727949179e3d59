/*
 * Defines the component group selected on the command line as PLUGINS. Its only member is the
 * workspace app component, taken from the manager. The group is skipped on uninstall and is not
 * forced to upgrade.
 */
using Obrotro.MetaInstaller.Vda.Components;

namespace Obrotro.MetaInstaller.Vda.ComponentGroups
{
    public sealed class PluginComponentGroup : InstallableComponentGroup
    {
        public override string CommandLineName => "PLUGINS";
        
        public override bool IgnoreOnUninstall => true;
        
        public override bool DoNotForceUpgrade => true;

        public PluginComponentGroup(InstallationManager manager) : base(Properties.Resources.ComponentGroupPlugins,
            Properties.Resources.ComponentGroupPluginsHotkey, Properties.Resources.ComponentGroupPluginsDescription, manager)
        {
            // Adds the workspace app component's name to the list of names that the user
            // preferences accept for exclusion. The component is looked up through the same
            // manager that fills the group below.
            InstallationEnvironment.UserPrefs.ValidExcludeComponentsList.Add(Manager.GetComponent(typeof(ObrotroWorkspaceAppComponent)).Name);
        }

        protected override void InitializeComponents()
        {
            Components.Add(Manager.GetComponent(typeof(ObrotroWorkspaceAppComponent)));
        }
    }
}
