using System.Collections.Generic;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// This is the contract of a group of components that the user chooses as one unit, on the
    /// command line by its CommandLineName.
    /// </summary>
    public interface IInstallableComponentGroup
    {
        string Name { get; }
        string CommandLineName { get; }
        IList<IInstallableComponent> Components { get; }
        int TotalPhysicalMemoryRequired { get; set; }
        bool IgnoreOnUninstall { get; }
        bool DoNotForceUpgrade { get; }
        bool CanInstallOnThisMachine();
        bool IsReconfigurable();
        InstallState InstallationStatus();
        InstallState InstallationStatus(bool checkForDependencies);
        InstallState RemovalStatus(List<IInstallableComponent> excludedList);
        void PrepareInstall();
        void PostInstall();
        void PerformPreOperationInitialization();
        IList<string> CheckForEnvironmentIssues();
    }
}
