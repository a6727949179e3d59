using System;
using System.Collections.Generic;
using System.Windows;
using Obrotro.Console.CommonControls;

namespace Obrotro.MetaInstaller.UI
{
    /// <summary>
    /// The WPF side of AutoDataTemplateResourceDictionary: a DataTemplate showing FooView for each
    /// FooViewModel of the assemblies the program loaded, with FooView from this assembly.
    /// PageDictionary.xaml merges it.
    /// </summary>
    public class AutoDataTemplates : ResourceDictionary
    {
        public AutoDataTemplates()
        {
            foreach (KeyValuePair<Type, Type> pair in AutoDataTemplateResourceDictionary.FindViews(typeof(AutoDataTemplates).Assembly))
            {
                DataTemplate template = new DataTemplate(pair.Key) { VisualTree = new FrameworkElementFactory(pair.Value) };
                Add(template.DataTemplateKey, template);
            }
        }
    }
}
