using System.Runtime.InteropServices;
using Unity;

namespace Obrotro.Console.Common
{
    /// <summary>
    /// The log that the common console libraries write to.
    /// </summary>
    public interface ICommonLog
    {
    }

    /// <summary>
    /// A log that discards everything: the setup program keeps its own log.
    /// </summary>
    public class NullLog : ICommonLog
    {
    }

    /// <summary>
    /// Sets up the objects the common libraries share: the log is registered in the container
    /// under ICommonLog. It must run before any of them is used.
    /// </summary>
    public static class CommonInitialization
    {
        public static void Initialize(IUnityContainer container, string appName, string version, string shortName, ICommonLog log)
        {
            container.RegisterInstance<ICommonLog>(log);
        }
    }

    /// <summary>
    /// Tells whether a screen reader is running, as Windows reports it.
    /// </summary>
    public static class ScreenReader
    {
        private const uint SPI_GETSCREENREADER = 0x0046;

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);

        public static bool Enabled
        {
            get
            {
                int enabled = 0;
                return SystemParametersInfo(SPI_GETSCREENREADER, 0, ref enabled, 0) && enabled != 0;
            }
        }
    }
}
