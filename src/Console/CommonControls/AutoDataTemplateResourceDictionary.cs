using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obrotro.Console.CommonControls
{
    /// <summary>
    /// Collects the assemblies whose view models get a view by name (FooViewModel shows as
    /// FooView). It names no WPF type, so a quiet run that calls LoadAutoDataTemplates never
    /// loads the WPF assemblies: the DataTemplates themselves are made by the UI assembly's
    /// AutoDataTemplates dictionary, which PageDictionary.xaml merges, from FindViews.
    /// </summary>
    public static class AutoDataTemplateResourceDictionary
    {
        private const string ViewModelSuffix = "ViewModel";

        private static readonly List<Assembly> assemblies = new List<Assembly>();

        public static IList<Assembly> Assemblies => assemblies;

        public static void LoadAutoDataTemplates(Assembly assembly)
        {
            if (!assemblies.Contains(assembly))
            {
                assemblies.Add(assembly);
            }
        }

        /// <summary>
        /// Pairs each public view model of the loaded assemblies (a class named FooViewModel) with
        /// the view of the same name less "Model" (FooView) that <paramref name="viewAssembly"/>
        /// holds. View models without such a view are left out: they need a template of their own.
        /// </summary>
        public static IEnumerable<KeyValuePair<Type, Type>> FindViews(Assembly viewAssembly)
        {
            ILookup<string, Type> views = viewAssembly.GetExportedTypes().ToLookup(type => type.Name);
            foreach (Type viewModel in assemblies.SelectMany(assembly => assembly.GetExportedTypes()))
            {
                if (viewModel.IsClass && !viewModel.IsAbstract && viewModel.Name.EndsWith(ViewModelSuffix, StringComparison.Ordinal))
                {
                    Type view = views[viewModel.Name.Substring(0, viewModel.Name.Length - "Model".Length)].FirstOrDefault();
                    if (view != null)
                    {
                        yield return new KeyValuePair<Type, Type>(viewModel, view);
                    }
                }
            }
        }
    }
}
