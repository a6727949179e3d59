// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack, not served by NuGet):
// CommonOpenFileDialog and CommonFileDialogResult, reduced to the members that
// src/OpenFolderDialog.cs and src/CheckMedia.cs call. The dialog shown is a WinForms
// FolderBrowserDialog (folder picker) or OpenFileDialog (file picker).
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// How a common file dialog was closed.
    /// </summary>
    public enum CommonFileDialogResult
    {
        /// <summary>The dialog has not been closed yet.</summary>
        None = 0,
        /// <summary>The user confirmed a selection.</summary>
        Ok = 1,
        /// <summary>The user cancelled the dialog.</summary>
        Cancel = 2
    }

    /// <summary>
    /// The common "open" dialog, as a file picker or (IsFolderPicker) a folder picker.
    /// </summary>
    public class CommonOpenFileDialog : IDisposable
    {
        private CommonDialog dialog;
        private ShellObject selection;
        private bool disposed;

        /// <summary>Caption of the dialog (the description line of a folder picker).</summary>
        public string Title { get; set; }

        /// <summary>Pick a folder instead of a file.</summary>
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// Accept shell items outside the file system. The WinForms dialogs offer only
        /// file-system items, so this only records the wish.
        /// </summary>
        public bool AllowNonFileSystemItems { get; set; }

        /// <summary>
        /// Open the selection read-only: a file picker shows its read-only box checked, and a
        /// folder picker offers no "Make New Folder" button.
        /// </summary>
        public bool EnsureReadOnly { get; set; }

        /// <summary>Folder shown first; it wins over InitialDirectoryShellContainer.</summary>
        public string InitialDirectory { get; set; }

        /// <summary>Folder shown first when InitialDirectory is not set.</summary>
        public ShellContainer InitialDirectoryShellContainer { get; set; }

        /// <summary>
        /// The chosen item after ShowDialog returned Ok: a <see cref="ShellContainer"/> for a
        /// folder. Reading it before a successful ShowDialog throws InvalidOperationException.
        /// </summary>
        public ShellObject FileAsShellObject
        {
            get
            {
                ThrowIfDisposed();
                if (selection == null)
                {
                    throw new InvalidOperationException("No item has been selected: ShowDialog has not returned Ok.");
                }
                return selection;
            }
        }

        /// <summary>
        /// Shows the dialog modally and waits for the user. Ok when an item was chosen, otherwise
        /// Cancel.
        /// </summary>
        public CommonFileDialogResult ShowDialog()
        {
            ThrowIfDisposed();
            selection = null;
            dialog?.Dispose();

            string startFolder = !string.IsNullOrEmpty(InitialDirectory)
                ? InitialDirectory
                : InitialDirectoryShellContainer?.ParsingName;

            string chosen = null;
            if (IsFolderPicker)
            {
                var folderDialog = new FolderBrowserDialog
                {
                    Description = Title ?? string.Empty,
                    ShowNewFolderButton = !EnsureReadOnly
                };
                if (!string.IsNullOrEmpty(startFolder) && Directory.Exists(startFolder))
                {
                    folderDialog.SelectedPath = startFolder;
                }
                dialog = folderDialog;
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    chosen = folderDialog.SelectedPath;
                }
            }
            else
            {
                var fileDialog = new OpenFileDialog
                {
                    Title = Title ?? string.Empty,
                    CheckFileExists = true,
                    ShowReadOnly = EnsureReadOnly,
                    ReadOnlyChecked = EnsureReadOnly
                };
                if (!string.IsNullOrEmpty(startFolder) && Directory.Exists(startFolder))
                {
                    fileDialog.InitialDirectory = startFolder;
                }
                dialog = fileDialog;
                if (fileDialog.ShowDialog() == DialogResult.OK)
                {
                    chosen = fileDialog.FileName;
                }
            }

            if (string.IsNullOrEmpty(chosen))
            {
                return CommonFileDialogResult.Cancel;
            }
            selection = ShellObject.FromPath(chosen);
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                dialog?.Dispose();
                dialog = null;
            }
            disposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(nameof(CommonOpenFileDialog));
            }
        }
    }
}
