using System;
using System.Windows.Input;

namespace Obrotro.MetaInstaller.UI.Common.ViewModels
{
    /// <summary>
    /// A command a button binds to: it runs an action, when the condition allows it. ICommand lives
    /// in System.dll, so this names no WPF type. The view model calls RaiseCanExecuteChanged (on the
    /// UI thread) when the condition may have changed.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute();
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                execute();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
