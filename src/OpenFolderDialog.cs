using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.IO;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// A dialog for browsing network and local folder locations.
    /// </summary>
    public class OpenFolderDialog
    {
        /// <summary>
        /// Gets or sets the path displayed when dialog is opend
        /// </summary>
        public string SelectedPath { get; set; }

        /// <summary>
        /// Gets or sets the title of the dialog
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Runs a common dialog box with a default owner.
        /// </summary>
        /// <returns>OK if user chooses a folder location, otherwise Cancel.</returns>
        public CommonFileDialogResult ShowDialog()
        {
            // Folder picker mode that also allows shell locations outside the file system, such as
            // libraries.
            CommonOpenFileDialog folderBrowserDialog = new CommonOpenFileDialog
            {
                EnsureReadOnly = true,
                IsFolderPicker = true,
                AllowNonFileSystemItems = true,
                Title = Title
            };

            // Disposing at the end of the block releases the native dialog even when an early
            // return is taken.
            using (CommonOpenFileDialog dialog = folderBrowserDialog)
            {
                // Initial directory should be set before dialog is shown,
                // If not, dialog would not remember the last folder when dialog is re-opened from the same application.
                if (string.IsNullOrEmpty(SelectedPath))
                {
                    dialog.InitialDirectoryShellContainer = Microsoft.WindowsAPICodePack.Shell.KnownFolders.DocumentsLibrary as Microsoft.WindowsAPICodePack.Shell.ShellContainer;
                }
                else
                {
                    if (Directory.Exists(SelectedPath))
                    {
                        // A saved path that no longer exists falls back to Program Files rather
                        // than to the Documents library.
                        dialog.InitialDirectory = SelectedPath;
                    }
                    else
                    {
                        dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    }
                }

                // "Use folder" must be returned from dialog
                CommonFileDialogResult resultFolder = dialog.ShowDialog();

                // A cancel is returned unchanged, and SelectedPath keeps its previous value.
                if (resultFolder != CommonFileDialogResult.Ok)
                {
                    return resultFolder;
                }

                try
                {
                    // Note that CommonOpenFileDialog.FileName will return paths other than folder.
                    // For example, Desktop.
                    // Parsing Name from ShellObject recoganizes folder and stores it.
                    using (var selectedFolder = dialog.FileAsShellObject as Microsoft.WindowsAPICodePack.Shell.ShellContainer)
                    {
                        // If the selection is not a shell container, the cast gives null and
                        // reading ParsingName throws, which the catch below reports as Cancel.
                        SelectedPath = selectedFolder.ParsingName;
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Could not parse folder from CommonOpenFileDialog. Error: {0}", e.Message);
                    return CommonFileDialogResult.Cancel;
                }

                return resultFolder;
            }
        }
    }
}
