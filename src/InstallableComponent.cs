/*
 * Base class for an installable unit that a manager installs, configures and removes. Subclasses
 * supply identity, install state and costs, and fill the dependency list in
 * InitializeDependencies, which runs from the constructor and again from Initialize. Install and
 * Configure keep two flags, NeedsConfiguring and NeedsUpgrading, in the registry as DWORD values
 * named after the component, under the product key that the manager's MetaInstallerComponent
 * reports, so a pending configuration survives between runs. InstallationStatus and
 * CanInstallOnThisMachine walk the dependency list recursively, and the latter caches its answer
 * per instance. Progress changes are published through the ProgressChanged event.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Exceptions;

namespace Obrotro.MetaInstaller
{
    public abstract class InstallableComponent : IInstallableComponent, IDisposable
    {
        /// <summary>
        /// Holds direct dependencies only. InitializeDependencies fills it, and Initialize clears
        /// it before refilling it.
        /// </summary>
        private List<IInstallableComponent> dependencies = new List<IInstallableComponent>();
        /// <summary>
        /// Group types the component belongs to. A component group treats a component that lists
        /// more than one group as installed without querying it.
        /// </summary>
        private List<Type> requiredGroups = new List<Type>();

        protected InstallationManager Manager { get; private set; }
        /// <summary>
        /// Null until CanInstallOnThisMachine first runs. After that it holds the answer for the
        /// life of the instance.
        /// </summary>
        private bool? canInstallOnThisMachineCache;

        public event EventHandler<EventArgs> ProgressChanged;
        
        public abstract string Name { get; }

        public abstract bool AlreadyInstalled { get; }

        public abstract bool AVersionIsInstalled { get; }

        public IList<IInstallableComponent> Dependencies
        {
            get { return dependencies; }
        }

        public IList<Type> RequiredGroups
        {
            get { return requiredGroups; }
        }

        public abstract double InstallCost { get; }

        public abstract double ConfigureCost { get; }

        public abstract double UninstallCost { get; }
        
        private string NeedsConfiguringRegistryPath
        {
            get
            {
                // Both registry paths depend on a MetaInstallerComponent being registered with the
                // manager. Without one, the path is null.
                MetaInstallerComponent miComponent = Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent;
                if (miComponent == null)
                    return null;
                else
                    return miComponent.ProductRegistryKeyPath + @"\NeedsConfiguring";
            }
        }

        private string NeedsUpgradingRegistryPath
        {
            get
            {
                MetaInstallerComponent miComponent = Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent;
                if (miComponent == null)
                    return null;
                else
                    return miComponent.ProductRegistryKeyPath + @"\NeedsUpgrading";
            }
        }

        private int progress;
        public int Progress
        {
            get
            {
                return this.progress;
            }
            set
            {
                // Equal values return early, so ProgressChanged fires only on a real change. For
                // example, setting 40 twice raises one event.
                if (this.progress == value)
                    return;

                this.progress = value;
                this.UpdateProgress();
            }
        }
        private void UpdateProgress()
        {
            if (this.ProgressChanged != null)
            {
                ProgressChanged(this, EventArgs.Empty);
            }
        }

        public bool UpgradeIsAvailable
        {
            // True when some version is present but not the current one, that is,
            // AVersionIsInstalled is true and AlreadyInstalled is false.
            get { return AVersionIsInstalled && !AlreadyInstalled ; }
        }

        public virtual string Information
        {
            get { return string.Empty; }
        }

        public virtual bool requireInstallerMutex
        {
            get { return false; }
        }

        public virtual bool IsPrerequisite
        {
            get { return false; }
        }

        public virtual bool IsShared
        {
            get { return false; }
        }

        public virtual bool IsRedistributed
        {
            get { return true; }
        }

        public virtual bool IsDownload
        {
            get { return false; }
        }

        public virtual bool IsOptionalComponent
        {
            get { return false; }
        }

        public virtual bool PerformsRemoval
        {
            get { return false; }
        }

        public virtual bool NeedsConfiguring
        {
            get
            {
                try
                {
                    // Only a value of exactly 1 counts as set, and any exception reads as false.
                    return RegistryUtilities.CheckRegValue(NeedsConfiguringRegistryPath, Name, 1);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            // True writes 1, while false deletes the value rather than writing 0. Failures are
            // swallowed, so the flag can stay unchanged without notice.
            protected set
            {
                try
                {
                    if (value)
                        RegistryUtilities.SetRegValue(NeedsConfiguringRegistryPath, Name, 1, RegistryValueKind.DWord);
                    else
                        RegistryUtilities.DeleteRegValue(NeedsConfiguringRegistryPath, Name);                                            
                }
                catch (Exception) { }
            }
        }

        public virtual bool NeedsUpgrading
        {
            get
            {
                try
                {
                    // Same scheme as NeedsConfiguring, but the value lives under the
                    // NeedsUpgrading subkey.
                    return RegistryUtilities.CheckRegValue(NeedsUpgradingRegistryPath, Name, 1);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            protected set
            {
                try
                {
                    if (value)
                        RegistryUtilities.SetRegValue(NeedsUpgradingRegistryPath, Name, 1, RegistryValueKind.DWord);
                    else
                        RegistryUtilities.DeleteRegValue(NeedsUpgradingRegistryPath, Name);
                }
                catch (Exception) { }
            }
        }

        protected virtual bool IsSupportedOnThisMachine
        {
            // By default a component is unsupported when CoreUtilities reports a server core
            // machine with the feature supported.
            get { return !CoreUtilities.IsServerCoreAndFeatureSupported; }
        }

        public IList<IInstallableComponent> AllDependencies
        {
            get
            {
                // Flattens the tree depth first: each direct dependency is followed by all of its
                // own dependencies. A dependency reached along two paths therefore appears twice.
                List<IInstallableComponent> returnList = new List<IInstallableComponent>();

                foreach (IInstallableComponent component in Dependencies)
                {
                    returnList.Add(component);
                    returnList.AddRange(component.AllDependencies);
                }

                return returnList;
            }
 	    }

        protected InstallableComponent(InstallationManager manager)
        {
            try
            {
                // Checked first because InitializeDependencies and the later state checks go
                // through Manager.
                if (manager == null)
                    throw new MetaInstallerException("Cannot initialize component with null manager", "NoInstallationMananger");

                Manager = manager;
                // This virtual call runs before the derived constructor body, so overrides can
                // rely only on field initializers and Manager.
                this.InitializeDependencies();

                Log.TraceMsg("Component '{0}' and dependencies instantiated.", Name);
            }
            catch (Exception error)
            {
                Log.TraceErr("Exception thrown during instantiation: {0}", error.Message);
                // Rethrows with the original stack after logging, so construction failures still
                // reach the caller.
                throw;
            }
        }

        protected abstract void InitializeDependencies();

        /// <summary>
        /// Checks run in a fixed order. An uninstallable machine or no version present gives
        /// NotInstalled. In normal mode, a present but outdated version gives OldVersionInstalled.
        /// Otherwise the component is Installed, unless dependencies are counted and one of them is
        /// missing, outdated or partial (checked recursively), which gives PartiallyInstalled.
        /// Prerequisite dependencies are skipped when the user preferences disable prerequisites.
        /// </summary>
        public InstallState InstallationStatus(bool takeDependenciesIntoAccount)
        {
            if (!CanInstallOnThisMachine())
                return InstallState.NotInstalled;

            if (!AVersionIsInstalled)
                return InstallState.NotInstalled;

            if (InstallMode.Normal == InstallationEnvironment.InstallationMode && !AlreadyInstalled)
                return InstallState.OldVersionInstalled;

            if ( !takeDependenciesIntoAccount )
                return InstallState.Installed;

            foreach (IInstallableComponent depcomp in dependencies)
            {
                if (InstallationEnvironment.UserPrefs.NoPrerequisites && depcomp.IsPrerequisite)
                    continue;

                InstallState depInstallState = depcomp.InstallationStatus(takeDependenciesIntoAccount);
                if (InstallState.NotInstalled == depInstallState || InstallState.OldVersionInstalled == depInstallState || InstallState.PartiallyInstalled == depInstallState)
                    return InstallState.PartiallyInstalled;
            }
            return InstallState.Installed;
        }

        public virtual void PrepareUpgrade()
        {
        }
        protected virtual bool ShouldCheckForIncompatibleProducts
        {
            get { return true; }
        }

        public virtual bool CanInstallOnThisMachine()
        {
            if (canInstallOnThisMachineCache.HasValue)
                return canInstallOnThisMachineCache.Value;

            // A non-prerequisite component is blocked when the manager finds incompatible
            // products. Otherwise it is blocked by the first dependency that cannot install, and
            // each dependency uses its own cache.
            if (this.ShouldCheckForIncompatibleProducts && 
                !this.IsPrerequisite && 
                this.Manager.SearchForIncompatibleProducts())
            {
                Log.TraceMsg("Component {0} cannot be installed due to incompatible products found", this.Name);
                canInstallOnThisMachineCache = false;
            }
            else
            {
                foreach (IInstallableComponent component in Dependencies)
                {
                    if (!component.CanInstallOnThisMachine())
                    {
                        Log.TraceMsg("Component {0} cannot be installed due to incompatible dependency {1}", this.Name, component.Name);
                        canInstallOnThisMachineCache = false;
                        break;
                    }
                }

            	// Only the dependency loop can have set the cache at this point, so a cache that
            	// is still empty means every dependency passed.
            	if (!canInstallOnThisMachineCache.HasValue)
				{
					canInstallOnThisMachineCache = true;
				}
            }

            return (canInstallOnThisMachineCache == true);
        }

        public virtual bool IsReconfigurable()
        {
            return false;
        }

        public virtual void Install(InstallationContext context)
        {
            // Marks the component as needing configuration in the registry. Configure clears the
            // mark, so an install with no later configure shows as pending on the next run.
            NeedsConfiguring = true;
        }

        public virtual void PostInstall()
        {
        }

        public virtual void Configure(InstallationContext context)
        {
            // Clears both persisted flags. Overrides that skip this base call leave the flags set.
            NeedsConfiguring = false;
            NeedsUpgrading = false;
        }

        public virtual void Reconfigure(InstallationContext context)
        {
            // Defaults to a full configure, which also clears both flags.
            Configure(context);
        }

        public virtual void Clean(InstallationContext context)
        {
        }

        public virtual void Initialize(InstallationManager manager)
        {
            Log.TraceEntryExit("InstallableComponent.Initialize() '{0}'", Name);
            // Clears first so that rebuilding does not add a second copy of each dependency.
            dependencies.Clear();
            this.InitializeDependencies();
        }

        public virtual void ChangeDefaultPath(string alternatePath)
        {
            // The base version throws, so only subclasses that override it support a different
            // path.
            throw new NotImplementedException();
        }

        public virtual IList<string> GetModulesToVerifyComponentNotInUse()
        {
            // Null means the component offers no modules to check.
            return null;
        }

        public virtual bool ReconfirmForInstallation( bool confirmed )
        {
            return confirmed;
        }

        public abstract void Remove(InstallationContext context);
        
        public virtual string FailureReason(int errorCode)
        {
            return null;
        }

        public virtual void Dispose()
        {
            // Suppresses finalization so a derived class that declares a finalizer skips it once
            // disposed.
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
