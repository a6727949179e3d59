using System.Windows.Threading;
using Unity;

namespace Obrotro.Console.CommonControls
{
    /// <summary>
    /// Sets up the common controls for a run with a window: the controls reach the UI thread
    /// through the dispatcher registered here.
    /// </summary>
    public static class CommonControlsInitialization
    {
        public static void Initialize(IUnityContainer container, Dispatcher dispatcher, string appName)
        {
            container.RegisterInstance(dispatcher);
        }
    }
}
