/*
 * Base class for a named set of components that is selected, checked and installed as one unit.
 * The constructor validates its arguments and calls InitializeComponents, where subclasses fill
 * Components and, optionally, NonCriticalComponents. Group-level answers are built from the
 * members. CanInstallOnThisMachine ignores members already on the user's exclude list and caches
 * its result. ExcludeIncompatibleComponents prunes members that cannot install. InstallationStatus
 * and RemovalStatus walk the members and their dependencies breadth first, folding each state into
 * one InstallState for the group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MetaInstaller
{
    public abstract class InstallableComponentGroup : IInstallableComponentGroup
    {
        /// <summary>
        /// Members the group reports on. Subclasses fill it in InitializeComponents, and
        /// ExcludeIncompatibleComponents may remove entries.
        /// </summary>
        private readonly List<IInstallableComponent> _components = new List<IInstallableComponent>();
        /// <summary>
        /// Members whose absence does not make the group partially installed. InstallationStatus
        /// looks them up by reference in this list.
        /// </summary>
        private readonly List<IInstallableComponent> _nonCriticalComponents = new List<IInstallableComponent>();
        /// <summary>
        /// A single empty list returned by both port properties unless they are overridden.
        /// </summary>
        private readonly List<string> noPorts = new List<string>();

        private readonly string _name;
        private readonly string _hotKey;
        private readonly string _description;
        private readonly string _information;
        private readonly InstallationManager _manager;
        /// <summary>
        /// Null until CanInstallOnThisMachine first runs. Only the per-component part is cached;
        /// the server core check is applied on every call.
        /// </summary>
        private bool? canInstallOnThisMachineCache;
        private int _totalPhysicalMemoryRequired;
        public abstract string CommandLineName { get; }
        public string Name { get { return _name; } }
        public string Hotkey { get { return _hotKey; } }
        protected InstallationManager Manager { get { return _manager; } }
        public IList<IInstallableComponent> Components { get { return _components; } }
        public IList<IInstallableComponent> NonCriticalComponents { get { return _nonCriticalComponents; } }
        public string Description { get { return _description; } }
        public string Information { get { return _information; } }
        public int TotalPhysicalMemoryRequired { get { return _totalPhysicalMemoryRequired; } set { _totalPhysicalMemoryRequired = value; } }

        protected InstallableComponentGroup(string name, string hotkey, string description, string information, InstallationManager manager)
        {
            if (string.IsNullOrEmpty(name))
                throw new Exceptions.MetaInstallerException("Component group cannot have a null or empty name", "NoComponentGroupName");

            if (manager == null)
                throw new Exceptions.MetaInstallerException("Component group cannot be instantiated with null reference to InstallationManager", "NoInstallationMananger");

            _name = name;
            _hotKey = hotkey;
            _description = description;
            _information = information;
            _manager = manager;
            // Runs before any derived constructor body, so overrides see only field initializers
            // and the values assigned above.
            InitializeComponents();
        }

        protected InstallableComponentGroup(string name, string hotkey, string description, InstallationManager manager)
            : this(name, hotkey, description, "", manager)
        {
        }

        protected InstallableComponentGroup(string name, string hotkey, InstallationManager manager)
            : this(name, hotkey, string.Empty, string.Empty, manager)
        {
        }

        /// <summary>
        /// The name doubles as the hotkey when no hotkey is given.
        /// </summary>
        protected InstallableComponentGroup(string name, InstallationManager manager)
            : this(name, name, "", "", manager)
        {
        }

        protected abstract void InitializeComponents();

        public virtual bool CanInstallOnThisMachine()
        {
            // Starts optimistic and stops at the first member that cannot install and is not
            // already on the exclude list. Excluded members never block the group.
            if (!canInstallOnThisMachineCache.HasValue)
            {
                canInstallOnThisMachineCache = true;
                foreach (var component in Components)
                {
                    if (!component.CanInstallOnThisMachine())
                    {
                        if (!InstallationManager.IsComponentInExcludeList(component))
                        {
                            Log.TraceMsg("Component group {0} cannot be installed because component {1} reports it cannot be installed", Name, component.Name);
                            canInstallOnThisMachineCache = false;
                            break;
                        }
                    }
                }
            }

            // On server core with the feature supported, the group must also opt in through
            // CanBeInstalledOnServerCore, which is false by default.
            return CoreUtilities.IsServerCoreAndFeatureSupported ? canInstallOnThisMachineCache.GetValueOrDefault() && CanBeInstalledOnServerCore : canInstallOnThisMachineCache.GetValueOrDefault();
        }

        public virtual int ExcludeIncompatibleComponents()
        {
            int incompatibleComponentsCount = 0;

            // Iterates a snapshot because removing items from the live list during enumeration
            // would throw.
            foreach (var component in Components.ToList())
            {
                if (!component.CanInstallOnThisMachine())
                {
                    Components.Remove(component);
                    incompatibleComponentsCount++;

                    // The returned count includes members whose names were already on the exclude
                    // list; only new names are added.
                    if (!InstallationManager.IsComponentInExcludeList(component))
                    {
                        InstallationEnvironment.UserPrefs.ExcludeComponentsList.Add(component.Name);
                    }
                }
            }
            return incompatibleComponentsCount;
        }

        public virtual void PrepareInstall()
        {
            // Only during an upgrade do members that are not at the current version get
            // PrepareUpgrade before installation.
            if (InstallationEnvironment.Upgrading)
            {
                foreach (IInstallableComponent comp in this.Components )
                    if ( ! comp.AlreadyInstalled )
                        comp.PrepareUpgrade();
            }
        }

        public virtual void PostInstall()
        {
        }

        public virtual void PerformPreOperationInitialization()
        {
        }

        public virtual void PerformPreOperationInitialization(bool environmentPageCall)
        {
        }

        public virtual string CustomUpgradeDescriptionText
        {
            get { return string.Empty; }
        }

        protected virtual bool CanBeInstalledOnServerCore
        {
            get { return false; }
        }

        public virtual bool IsSelectedByDefault
        {
            get { return true; }
        }

        public virtual bool IgnoreOnUninstall
        {
            get { return false; }
        }

        public virtual bool DoNotForceUpgrade
        {
            get { return false; }
        }

        public virtual IList<string> UdpPorts 
        {
            // Both port lists default to the same empty instance.
            get { return noPorts; }
        }

        public virtual IList<string> TcpPorts 
        {
            get { return noPorts; }
        }

        public bool IsReconfigurable()
        {
            // True when at least one member is reconfigurable, and false for an empty group.
            return Components.Any(x => x.IsReconfigurable());
        }

        public InstallState InstallationStatus()
        {
            return InstallationStatus(true);
        }

        public InstallState InstallationStatus(bool checkForDependencies)
        {
            // Works through a queue seeded with the members and caches each component's state, so
            // a component reached twice is evaluated once. Status starts at Installed and only
            // moves down: a missing critical member gives PartiallyInstalled, and an outdated one
            // gives OldVersionInstalled, which later missing members do not override. For example,
            // A installed and B missing gives PartiallyInstalled, and adding an outdated C gives
            // OldVersionInstalled.
            Dictionary<InstallableComponent, InstallState> componentStatii = new Dictionary<InstallableComponent, InstallState>();
            List<InstallableComponent> toDo = new List<InstallableComponent>();

            InstallState status = InstallState.Installed;
            bool anyInstalled = false;

            bool onlyHasSharedComponents = false;

            // The foreach casts each member to InstallableComponent, so a member of another
            // IInstallableComponent type throws InvalidCastException here.
            foreach (InstallableComponent comp in Components)
            {
                toDo.Add(comp);
            }

            // Also true for an empty group. When every member is shared, shared members count
            // toward anyInstalled.
            onlyHasSharedComponents = toDo.All(shared => shared.IsShared);

            while (toDo.Count > 0)
            {
                InstallableComponent component = toDo[0];
                toDo.RemoveAt(0);

                InstallState componentState;

                if (!componentStatii.TryGetValue(component, out componentState))
                {
                    // A component listed in more than one group is taken as installed without
                    // being queried, so it cannot lower the status.
                    if (component.RequiredGroups.Count > 1)
                    {
                        componentState = InstallState.Installed;
                    }
                    else
                    {
                        // Dependencies are not folded in here. The queue visits them separately
                        // when checkForDependencies is set.
                        componentState = component.InstallationStatus(false);
                    }

                    // Only non-prerequisite members with some version present count as evidence
                    // that the group is installed. Shared members count only in an all-shared
                    // group.
                    if (componentState > InstallState.NotInstalled &&
                        !component.IsPrerequisite &&
                        (!component.IsShared || onlyHasSharedComponents))
                    {
                        anyInstalled = true;
                    }

                    var isNonCriticalComponent = NonCriticalComponents.Contains(component);

                    switch (componentState)
                    {
                        case InstallState.NotInstalled:
                            // A missing member leaves the status alone if it is non-critical, if
                            // an outdated member was already seen, or if it is optional during
                            // reconfiguration.
                            if (!isNonCriticalComponent
                                && status != InstallState.OldVersionInstalled
                                && !(InstallMode.Reconfigure == InstallationEnvironment.InstallationMode && component.IsOptionalComponent))
                            {
                                status = InstallState.PartiallyInstalled;
                            }
                            break;
                        case InstallState.OldVersionInstalled:
                            // OldVersionInstalled outranks both Installed and PartiallyInstalled.
                            if (status == InstallState.Installed || status == InstallState.PartiallyInstalled)
                            {
                                status = InstallState.OldVersionInstalled;
                            }
                            break;
                        case InstallState.Installed:
                            // An installed member that is still flagged for configuration makes
                            // the group partial.
                            if (component.NeedsConfiguring && status == InstallState.Installed)
                            {
                                status = InstallState.PartiallyInstalled;
                            }
                            break;

                        default:
                            Log.TraceErr("Unexpected installation state {0} for component {1}", status, component.Name);
                            break;
                    }

                    componentStatii[component] = componentState;

                    // Prerequisite dependencies and already evaluated ones are not queued. The
                    // same dependency may be queued twice, but the cache check skips the repeat.
                    if (status != InstallState.NotInstalled && checkForDependencies)
                    {
                        foreach (InstallableComponent depComp in component.Dependencies)
                        {
                            if (!componentStatii.TryGetValue(depComp, out componentState) && !depComp.IsPrerequisite)
                            {
                                toDo.Add(depComp);
                            }
                        }
                    }
                }
            }

            // Overrides the accumulated status, so a group whose members are all missing,
            // prerequisites or uncounted shared components reports NotInstalled.
            if (!anyInstalled)
            {
                status = InstallState.NotInstalled;
            }

            Log.TraceMsg("Component group {0} installation status is {1}", Name, status.ToString());

            return status;
        }

        /// <summary>
        /// Same walk as InstallationStatus, but for uninstall. Members and dependencies in
        /// excludedList are skipped, dependencies are always followed, and every non-prerequisite
        /// member with some version counts. The non-critical, optional, shared and
        /// needs-configuring rules do not apply. If every member is excluded, the result is
        /// NotInstalled at once.
        /// </summary>
        public InstallState RemovalStatus(List<IInstallableComponent> excludedList)
        {
            Dictionary<InstallableComponent, InstallState> componentStatii = new Dictionary<InstallableComponent, InstallState>();
            List<InstallableComponent> toDo = new List<InstallableComponent>();

            InstallState status = InstallState.Installed;
            bool anyInstalled = false;

            foreach (InstallableComponent comp in Components)
            {
                if (!excludedList.Contains(comp))
                    toDo.Add(comp);
            }

            if (toDo.Count == 0)
            {
                return InstallState.NotInstalled;
            }

            while (toDo.Count > 0)
            {
                InstallableComponent component = toDo[0];
                toDo.RemoveAt(0);

                InstallState componentState;

                if (!componentStatii.TryGetValue(component, out componentState))
                {
                    // Always queries the component, including components listed in several groups.
                    componentState = component.InstallationStatus(false);

                    if (componentState > InstallState.NotInstalled && !component.IsPrerequisite)
                    {
                        anyInstalled = true;
                    }

                    switch (componentState)
                    {
                        case InstallState.NotInstalled:
                            if (status != InstallState.OldVersionInstalled)
                            {
                                status = InstallState.PartiallyInstalled;
                            }
                            break;
                        case InstallState.OldVersionInstalled:
                            if (status == InstallState.Installed || status == InstallState.PartiallyInstalled)
                            {
                                status = InstallState.OldVersionInstalled;
                            }
                            break;
                        case InstallState.Installed:
                            break;
                        default:
                            Log.TraceErr("Unexpected installation state {0} for component {1}", status, component.Name);
                            break;
                    }

                    componentStatii[component] = componentState;

                    if (status != InstallState.NotInstalled)
                    {
                        foreach (InstallableComponent depComp in component.Dependencies)
                        {
                            if (!depComp.IsPrerequisite && !excludedList.Contains(depComp) && !componentStatii.TryGetValue(depComp, out componentState))
                            {
                                toDo.Add(depComp);
                            }
                        }
                    }
                }
            }

            if (!anyInstalled)
            {
                status = InstallState.NotInstalled;
            }

            Log.TraceMsg("Component group {0} installation status is {1}", Name, status.ToString());

            return status;
        }

        public virtual IList <string> CheckForEnvironmentIssues()
        {
            // A new empty list on each call means no issues were found.
            return new List<string>();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
