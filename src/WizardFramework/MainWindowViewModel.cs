using System;
using System.Collections.ObjectModel;
using Obrotro.MetaInstaller.UI.Common.ViewModels;

namespace Obrotro.MetaInstaller.WizardFramework
{
    /// <summary>
    /// The wizard window's view model: Initialize fills Pages, and a wizard with no pages is not
    /// shown.
    /// </summary>
    public class MainWindowViewModel : BaseViewModel, IDisposable
    {
        public ObservableCollection<BaseViewModel> Pages { get; } = new ObservableCollection<BaseViewModel>();

        public virtual void Initialize()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
