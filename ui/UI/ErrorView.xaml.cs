/*
 * Code-behind of the ErrorView user control, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Obrotro.MetaInstaller.UI
{
    public partial class ErrorView : UserControl
    {
        public ErrorView()
        {
            InitializeComponent();
        }
    }
}
