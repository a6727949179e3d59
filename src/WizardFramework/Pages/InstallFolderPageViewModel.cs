using System;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.WizardFramework.Pages
{
    /// <summary>
    /// The installation folder, from UserPreferences.InstallDirectory, checked as ArgumentParser
    /// checks /INSTALLDIR. Next stores it back while it is valid.
    /// </summary>
    public class InstallFolderPageViewModel : WizardPageViewModel
    {
        private string installDirectory;
        private string error;

        public InstallFolderPageViewModel()
        {
            InstallDirectory = InstallationEnvironment.UserPrefs.InstallDirectory;
        }

        public string InstallDirectory
        {
            get { return installDirectory; }
            set
            {
                installDirectory = value;
                OnPropertyChanged(nameof(InstallDirectory));
                Error = Validate(value);
            }
        }

        /// <summary>
        /// Why the folder is refused; null when it is valid.
        /// </summary>
        public string Error
        {
            get { return error; }
            private set
            {
                if (SetProperty(ref error, value))
                {
                    UpdateButtons();
                }
            }
        }

        public override bool CanGoNext => Error == null;

        public override bool OnNext()
        {
            InstallationEnvironment.UserPrefs.InstallDirectory = InstallDirectory.Trim();
            return true;
        }

        /// <summary>
        /// The message for a folder that /INSTALLDIR would refuse (not a valid absolute path, or
        /// inside the user profile); null when it is valid.
        /// </summary>
        public static string Validate(string folder)
        {
            try
            {
                CoreUtilities.ValidatePath(folder, true);
            }
            catch (Exception)
            {
                return Resources.InvalidInstallDir;
            }

            if (CoreUtilities.SpecialDirectoryCheck(folder, Environment.GetEnvironmentVariable("UserProfile")))
            {
                return Resources.ValidateInstallPathUSERPROFILE;
            }

            return null;
        }
    }
}
