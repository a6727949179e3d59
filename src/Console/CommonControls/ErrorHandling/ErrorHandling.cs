using System;
using System.Windows.Input;
using Obrotro.MetaInstaller.UI.Common.ViewModels;

namespace Obrotro.Console.CommonControls.ErrorHandling
{
    /// <summary>
    /// Gives an error its identifier through the helper that the program registers.
    /// </summary>
    public static class ErrorIdHelper
    {
        private static Func<Exception, string> identityHelper;

        public static void RegisterExceptionIdentityHelper(Func<Exception, string> helper)
        {
            identityHelper = helper;
        }

        /// <summary>
        /// The error's identifier; empty when no helper is registered.
        /// </summary>
        public static string GetErrorId(Exception error)
        {
            return identityHelper == null ? string.Empty : identityHelper(error);
        }
    }

    /// <summary>
    /// Turns an exception into the message the user sees, through the generator that the program
    /// registers.
    /// </summary>
    public static class ExceptionHelper
    {
        private static Func<Exception, string> messageGenerator;

        public static void RegisterExceptionMessageGenerator(Func<Exception, string> generator)
        {
            messageGenerator = generator;
        }

        /// <summary>
        /// The message for the user; the exception's own message when no generator is registered.
        /// </summary>
        public static string GetMessage(Exception error)
        {
            return messageGenerator == null ? error.Message : messageGenerator(error);
        }
    }

    /// <summary>
    /// The error page's view model (shown as ErrorView): the message and identifier of an error,
    /// and a command that reports it through the helper that the program registers.
    /// </summary>
    public class ErrorViewModel : BaseViewModel
    {
        private static Action<Exception> errorReportHelper;

        public ErrorViewModel(Exception error)
        {
            Error = error;
            ReportCommand = new RelayCommand(() => errorReportHelper(Error), () => errorReportHelper != null);
        }

        public static void RegisterErrorReportHelper(Action<Exception> helper)
        {
            errorReportHelper = helper;
        }

        public Exception Error { get; }

        public string Message => ExceptionHelper.GetMessage(Error);

        public string ErrorId => ErrorIdHelper.GetErrorId(Error);

        public ICommand ReportCommand { get; }
    }
}
