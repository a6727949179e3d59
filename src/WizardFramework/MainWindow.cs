using System.Windows;

namespace Obrotro.MetaInstaller.WizardFramework
{
    /// <summary>
    /// The wizard's window; its DataContext is the MainWindowViewModel.
    /// </summary>
    public class MainWindow : Window
    {
    }
}
