using System.Collections.Generic;
using System.Reflection;

namespace Obrotro.Console.CommonControls
{
    /// <summary>
    /// Collects the assemblies whose view models get a view by name (FooViewModel shows as
    /// FooView). It names no WPF type, so a quiet run that calls LoadAutoDataTemplates never
    /// loads the WPF assemblies.
    /// </summary>
    public static class AutoDataTemplateResourceDictionary
    {
        private static readonly List<Assembly> assemblies = new List<Assembly>();

        public static IList<Assembly> Assemblies => assemblies;

        public static void LoadAutoDataTemplates(Assembly assembly)
        {
            if (!assemblies.Contains(assembly))
            {
                assemblies.Add(assembly);
            }
        }
    }
}
