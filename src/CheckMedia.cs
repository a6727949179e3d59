using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.Properties;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// Finds the installation media and, in a full UI, prompts for a folder until the media
    /// verifies or the user cancels.
    /// </summary>
    public static class CheckMedia
    {
        private const string AutoRunMetaInstallerMutex = @"Global\Obrotro MetaFrame Install";
        static readonly ManualResetEvent FinishedSearch = new ManualResetEvent(false);
        static bool _foundMedia;
        /// <summary>
        /// Validate the presence of certain install files on the CD and present the user
        /// with an explanation if they fail for the chance to specify a new location or cancel.
        /// The outcome is stored in _foundMedia and FinishedSearch is signalled.
        /// </summary>
        /// <remarks>media type is taken from the settings, and if not set, we 
        /// leave MediaType type as unknown.</remarks> 
        [STAThread]
        static void OleSafeThread(object data)
        {
            // A null or non-MediaType argument leaves mediaType null.
            MediaType? mediaType = data as MediaType?;

            bool returnValue = true;

            MethodBase thisMethod = MethodBase.GetCurrentMethod();
            string newRoot = InstallationEnvironment.CDRoot;
            try
            {
                var commonOpenFileDialog = new OpenFolderDialog();
                // VerifyCDRoot may change newRoot through ref, and a folder chosen in the dialog
                // is checked again on the next loop.
                while (!InstallationEnvironment.VerifyCDRoot(ref newRoot, mediaType))
                {
                    // Without full UI no prompt is shown; the result is false and the caller
                    // exits.
                    if (InstallUIMode.Full != InstallationEnvironment.UserPrefs.UIMode)
                    {
                        //~ noninteractive install.  return false.  Caller will exit with error
                        Log.TraceMsg("{0}: Install media not found at '{1}'. Exiting.", thisMethod.Name, newRoot);
                        _foundMedia = false;
                        FinishedSearch.Set();
                        return;
                    }

                    Log.TraceErr("Failed to find installation media at " + newRoot);
                    commonOpenFileDialog.SelectedPath = newRoot;

                    // Was the last attempt to detect the CDROM drive?  This means that it wasn't supplied and autodetect
                    // failed.  Seed the dialog to the drive.
                    if (':' == newRoot[1])
                    {
                        commonOpenFileDialog.SelectedPath = newRoot.Substring(0, 3);
                    }
                    commonOpenFileDialog.Title = String.Format(CultureInfo.CurrentCulture, Resources.CheckMedia_OpenMedia, MetaInstallerApplication.ApplicationName);
                    if (CommonFileDialogResult.Ok != commonOpenFileDialog.ShowDialog())
                    {
                        Log.TraceMsg("{0}: Install media not found at '{1}'. User cancelled search. Exiting.", thisMethod.Name, newRoot);
                        _foundMedia = false;
                        FinishedSearch.Set();
                        return;
                    }

                    // Picking just the drive root of the current path keeps newRoot unchanged.
                    if (newRoot.Substring(0, 3) != commonOpenFileDialog.SelectedPath)
                    {
                        newRoot = commonOpenFileDialog.SelectedPath;
                    }
                }

                InstallationEnvironment.CDRoot = newRoot;
            }
            catch (Exception e)
            {
                Log.TraceErr("{0}: Error whilst checking for media. {1}", thisMethod.Name, e.Message);
                returnValue = false;
            }
            // FinishedSearch is set on every exit path, so a waiting caller is always released.
            _foundMedia = returnValue;
            FinishedSearch.Set();
        }

        /// <summary>
        /// Validate the presence of certain install files on the CD and present the user
        /// with an explanation if they fail for the chance to specify a new location or cancel.
        /// </summary>
        /// <returns>false if the user cancels media detection.</returns>
        /// <remarks>media type is taken from the settings, and if not set, we 
        /// leave MediaType type as unknown.</remarks> 
        public static bool CheckAndPromptForMedia()
        {
            return CheckAndPromptForMedia(null);
        }

        /// <summary>
        /// Validate the presence of certain install files on the CD and present the user
        /// with an explanation if they fail for the chance to specify a new location or cancel.
        /// </summary>
        /// <returns>false if the user cancels media detection.</returns>
        public static bool CheckAndPromptForMedia(MediaType? mediaType)
        {
            MethodBase thisMethod = MethodBase.GetCurrentMethod();

            //First we must suppress autorun. Autorun flows into our MultiInstall and breaks stuff, including pGina.
            bool createdNewMutex = false;
            Mutex suppressAutorun = null;
            try
            {
                // Requesting initial ownership of the named global mutex marks an install in
                // progress for the whole machine; failing to get it is logged but does not stop
                // the check.
                suppressAutorun = new Mutex(true, AutoRunMetaInstallerMutex, out createdNewMutex);
            }
            catch (Exception e)
            {
                Log.TraceErr("{0}: Unable to obtain mutex to suppress AutoRun. {1}", thisMethod.Name, e.Message);
            }
            
            try
            {
                MetaInstallerApplication.HideSplashScreen();

                // If we're not on the UI thread, we need to marshal back to it.  The StdDialogs class is marked
                // with [ThreadAffinity], which requires all calls to be originating from the same thread.  This was
                // preventing us from properly detecting locations for applications that bundle MetaInstallerCore.dll.
                // The UI thread's dispatcher, registered when the wizard starts; without one (a
                // quiet run) the calling thread's own, so the call is made directly.
                var dispatcher = CommonControlsInitialization.UIDispatcher ?? Dispatcher.CurrentDispatcher;
                if (dispatcher.CheckAccess())
                    OleSafeThread(mediaType);
                else
                {
                    // Reset before invoking so an earlier signal cannot let WaitOne return early.
                    // The Delegate overload exists in every WindowsBase, Mono's too, so the quiet
                    // media check does not fail on a missing Invoke(Action).
                    FinishedSearch.Reset();
                    dispatcher.Invoke((Delegate)new Action(() => OleSafeThread(mediaType)));
                    FinishedSearch.WaitOne();
                }
            }
            finally
            {
                if (suppressAutorun != null)
                {
                    try
                    {
                        // ReleaseMutex throws if this thread does not own it, for example when
                        // another process already held it; that is only logged.
                        suppressAutorun.ReleaseMutex();
                        suppressAutorun.Close();
                        suppressAutorun = null;
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("{0}: Unable to release AutoRun suppression mutex. {1}", thisMethod.Name, e.Message);
                    }
                }
            }

            // Static shared state, so concurrent calls would overwrite each other's result.
            return _foundMedia;
        }
    }
}
