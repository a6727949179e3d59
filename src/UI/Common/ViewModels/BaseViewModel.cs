using System.ComponentModel;

namespace Obrotro.MetaInstaller.UI.Common.ViewModels
{
    /// <summary>
    /// The base of the wizard's view models: a view follows its changes through PropertyChanged.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
