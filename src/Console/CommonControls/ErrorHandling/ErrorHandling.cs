using System;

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
    }

    /// <summary>
    /// The error page's view model: an error is reported through the helper that the program
    /// registers.
    /// </summary>
    public class ErrorViewModel
    {
        private static Action<Exception> errorReportHelper;

        public static void RegisterErrorReportHelper(Action<Exception> helper)
        {
            errorReportHelper = helper;
        }
    }
}
