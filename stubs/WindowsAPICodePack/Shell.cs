// Stand-in for Microsoft.WindowsAPICodePack.Shell (Windows API Code Pack, not served by NuGet):
// ShellObject, ShellContainer and KnownFolders.DocumentsLibrary, reduced to the members that
// src/OpenFolderDialog.cs calls. A shell item here is a plain file-system path.
using System;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// An item of the shell namespace. In this stand-in every item is a file-system path, and
    /// ParsingName is that full path.
    /// </summary>
    public class ShellObject : IDisposable
    {
        private readonly string parsingName;

        internal ShellObject(string parsingName)
        {
            this.parsingName = parsingName;
        }

        /// <summary>
        /// The name that identifies the item to the shell: the full path of a file-system item.
        /// </summary>
        public virtual string ParsingName
        {
            get { return parsingName; }
        }

        /// <summary>
        /// A folder gives a <see cref="ShellContainer"/>, anything else a plain
        /// <see cref="ShellObject"/>.
        /// </summary>
        internal static ShellObject FromPath(string path)
        {
            string full = Path.GetFullPath(path);
            return Directory.Exists(full) ? new ShellContainer(full) : new ShellObject(full);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Nothing native is held: the item is only a path.
        }

        public override string ToString()
        {
            return parsingName ?? string.Empty;
        }
    }

    /// <summary>
    /// A shell item that holds other items: a folder.
    /// </summary>
    public class ShellContainer : ShellObject
    {
        internal ShellContainer(string parsingName) : base(parsingName)
        {
        }
    }

    /// <summary>
    /// Well-known folders of the current user.
    /// </summary>
    public static class KnownFolders
    {
        /// <summary>
        /// The user's Documents library: here the Documents folder itself
        /// (Environment.SpecialFolder.MyDocuments), as a <see cref="ShellContainer"/>. Null when
        /// the system reports no such folder.
        /// </summary>
        public static ShellObject DocumentsLibrary
        {
            get
            {
                string path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                return string.IsNullOrEmpty(path) ? null : new ShellContainer(path);
            }
        }
    }
}
