using System;
using System.Windows.Threading;
using Unity;

namespace Obrotro.Console.CommonControls
{
    /// <summary>
    /// Sets up the common controls for a run with a window: the controls reach the UI thread
    /// through the dispatcher registered here. Dispatcher is in WindowsBase, which Mono has, so
    /// this class is safe on the quiet path too.
    /// </summary>
    public static class CommonControlsInitialization
    {
        /// <summary>
        /// The UI thread's dispatcher; null until Initialize runs (and in tests).
        /// </summary>
        public static Dispatcher UIDispatcher { get; private set; }

        /// <summary>
        /// The name the windows show in their title.
        /// </summary>
        public static string ApplicationName { get; private set; }

        public static void Initialize(IUnityContainer container, Dispatcher dispatcher, string appName)
        {
            container.RegisterInstance(dispatcher);
            UIDispatcher = dispatcher;
            ApplicationName = appName;
        }

        /// <summary>
        /// Runs an action on the UI thread: at once when called there or when there is no
        /// dispatcher, queued otherwise (a worker thread reporting progress does not wait for it).
        /// </summary>
        public static void RunOnUIThread(Action action)
        {
            Dispatcher dispatcher = UIDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke((Delegate)action);
            }
        }
    }
}
