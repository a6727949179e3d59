/*
 * Chooses which optional Windows features make up the desktop experience for this OS. It reports
 * the component as installed when those features are detected or the user has opted out. The
 * result is cached per instance after the first read, removal does nothing, and there are no
 * dependencies.
 */
using System.Collections.Generic;

using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller.Prerequisites
{
    /// <summary>
    /// Desktop Experience feature for Windows 7/8/2008R2/2012
    /// </summary>
    internal class DesktopExperienceComponent : RdsComponents
    {
        private bool? _alreadyInstalled;
        /// <summary>
        /// Holds the feature list the constructor builds; it is assigned once, at construction.
        /// </summary>
        public readonly IEnumerable<string> DismFeatures;

        public DesktopExperienceComponent(InstallationManager manager)
            : base(manager)
        {
            // A server OS at or above Windows Server 2019 uses the two server feature names; any
            // workstation, or a server below that version, gets InkSupport instead.
            if (InstallationEnvironment.IsServerOS && (InstallationEnvironment.OSVersion >= OS.WindowsServer2019))
            {
                MissingDismFeatures.Add("InkAndHandwritingServices");
                MissingDismFeatures.Add("ServerMediaFoundation");
            }
            else // Default to desktop convention
            {
                MissingDismFeatures.Add("InkSupport");
            }

            //Always add "DesktopExperience" so that we can avoid issues for supported OS that don't use "InkAndHandwritingServices"
            MissingDismFeatures.Add("DesktopExperience");

            DismFeatures = MissingDismFeatures;
        }

        public override string Name
        {
            get { return Obrotro.MetaInstaller.Properties.NonLocalizedResources.ComponentDesktopExperience; }
        }

        public override double InstallCost
        {
            // Evaluates to 24 (2 × 60 × 0.2).
            get { return 2 * 60.0 * 0.2; }
        }

        public override double ConfigureCost
        {
            get { return 0d; }
        }

        public override double UninstallCost
        {
            get { return 0d; }
        }

        protected override void InitializeDependencies()
        {
        }
        public override bool AlreadyInstalled
        {
            get
            {
                // The first read decides, and every later read on this instance returns the cached
                // value, so later changes to user prefs or installed features are not seen.
                if (_alreadyInstalled.HasValue) return _alreadyInstalled.Value;
                // Opting out is reported as already installed, so the features are left untouched.
                if (InstallationEnvironment.UserPrefs.DoNotEnableDesktopExperienceRole)
                {
                    _alreadyInstalled = true;
                }
                else
                {
                   _alreadyInstalled = CoreUtilities.DetectInstalledFeatures(MissingDismFeatures);
                }
                return _alreadyInstalled.Value;
            }
        }

        public override bool AVersionIsInstalled
        {
            get { return AlreadyInstalled; }
        }

        public override void Remove(InstallationContext context)
        {

        }
    }
}
