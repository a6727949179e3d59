using System;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Holds a Windows Installer handle and closes it when disposed.
    /// </summary>
    public sealed class MsiHandle : IDisposable
    {
        public IntPtr Handle { get; set; }

        public MsiHandle()
        {
            Handle = IntPtr.Zero;
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                Msi.CloseHandle(this);
            }
        }
    }
}
