using System;
using System.Collections.Generic;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// This is the contract every installable component meets. It is disposable, so its owner must
    /// dispose it once it has finished all its stages.
    /// </summary>
    public interface IInstallableComponent : IDisposable
    {
        //
        // Various Display properties
        // for the UI
        // 
        string Name { get; }
        /// <summary>
        /// This is the current progress shown in the UI. A change to it is signalled through
        /// ProgressChanged.
        /// </summary>
        int Progress { get; }
        event EventHandler<EventArgs> ProgressChanged;
        /// <summary>
        /// This text is shown in the UI beside the component name.
        /// </summary>
        string Information { get; }
        // MSI Helpers assume that only one installation is running at a time. When running
        // more than one install at a time keep this false. When running one at a time keep it true
        bool requireInstallerMutex { get; }
        // Indicates if a component is purely a prerequisite required by
        // main components
        bool IsPrerequisite { get; }
        // Indicates if a component is shared (e.g another 
        // component/product might require it)
        bool IsShared { get; }
        // Is this component a download only component (i.e. cannot install through a group)
        bool IsDownload { get; }
        // Indicates if a component is to be redistributed
        bool IsRedistributed { get; }
        /// <summary>
        /// The current version is installed, unlike AVersionIsInstalled, which is also true for any
        /// other installed version.
        /// </summary>
        bool AlreadyInstalled { get; }

        /// <summary>
        /// Some version of the component is installed, which may be older or newer than this one.
        /// </summary>
        bool AVersionIsInstalled { get; }

        // Indicates if the component needs to be (possibly additionally) configured after the
        // install or not, for example if the installer script optionally
        // does some configuration or creates a group which needs adding
        // to in a second step.
        bool NeedsConfiguring { get; }

        // Statistics based on summing up the costs of
        // dependencies plus ourselves. Allows derived
        // classes to override GetDependencies to include
        // substituted components with different weights for
        // dependencies
        double InstallCost { get; }
        /// <summary>
        /// This is the configure cost summed over the dependencies and this component itself, in
        /// the same way as InstallCost.
        /// </summary>
        double ConfigureCost { get; }
        double UninstallCost { get; }
        // Indicates whether the component wants to perform an uninstall or not
        bool PerformsRemoval { get; }

        /// <summary>
        /// Dependencies lists only the direct dependencies. AllDependencies also follows them
        /// transitively.
        /// </summary>
        IList<IInstallableComponent> Dependencies { get; }
        IList<IInstallableComponent> AllDependencies { get; }

        // Required Groups
        IList<Type> RequiredGroups { get; }

        // Methods

        InstallState InstallationStatus(bool takeDependenciesIntoAccount);
        /// <summary>
        /// This readies the component to upgrade an installed version. Call it before Install.
        /// </summary>
        void PrepareUpgrade();
        /// <summary>
        /// Returns false when this machine does not meet the component's requirements.
        /// </summary>
        bool CanInstallOnThisMachine();
        /// <summary>
        /// Returns true when the component can be reconfigured in place through Reconfigure,
        /// without removing and reinstalling it.
        /// </summary>
        bool IsReconfigurable();

        // Install, uninstall methods
        void Initialize(InstallationManager manager);

        // installation methods
        void Install(InstallationContext context);

        // Cleanup after install
        void PostInstall(); 

        // reconfiguration methods
        void Reconfigure(InstallationContext context);

        // configuration methods
        void Configure(InstallationContext context);

        // uninstall methods
        void Remove(InstallationContext context);

        // clean up
        void Clean(InstallationContext context);

        // Allow users to specify a different location for the component
        void ChangeDefaultPath(string alternatePath);

        // Modules that should be used for VerifyComponentNotInUse
        IList<string> GetModulesToVerifyComponentNotInUse();

        // Obtain Error Code Information
        string FailureReason(int errorCode);

        // Reconfirm automatically selected components that did not actually end up installing
        bool ReconfirmForInstallation(bool confirmed);
        
        // Check if an upgrade is available without innitialising the component
        bool UpgradeIsAvailable { get; }
    }
}
