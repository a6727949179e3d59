/*
 * Drives a whole setup run: it hands out one shared object per component type, works out the order
 * in which components run, and then installs, configures, removes or reconfigures them while a
 * shared InstallationContext collects failures and the requested reboot level. DoAction is the
 * entry point. It builds the order with CalculateComponentInstallOrder, which walks each group's
 * components and their dependencies recursively, and the group map with CreateComponentToGroupMap,
 * then dispatches on InstallationEnvironment.InstallationMode to DoInstallation, DoRemove or
 * DoReconfigure. Those drivers call the per-component helpers in sequence and turn the context's
 * flags into an InstallResult. When a reboot must interrupt a run, preferences go to an XML file
 * and a RunOnce registry value restarts the program; ReadUserPreferencesAndInitLog reads that file
 * back on the next start, before DoAction runs.
 */
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Prerequisites;
using Obrotro.MetaInstaller.Server;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.VdaComponents.Components;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Obrotro.MetaInstaller
{
    /// <summary>
    /// ** Main installation controller class. **
    /// Calculates the ordering of individual components to install. Then does the actions
    /// (install, configure, etc), while keeping track of success/failures, etc.
    /// </summary>
    public class InstallationManager
    {
        /// <summary>
        /// This seems like it's only used to decide whether to clean-up a temp directory after reboot.
        /// </summary>
        private int metainstallerNeedsDelete;

        /// <summary>
        /// Associates install component Types to the component installers.
        /// </summary>
        private readonly Dictionary<Type, IInstallableComponent> availableComponents = new Dictionary<Type, IInstallableComponent>();

        /// <summary>
        /// The incompatible products that are not allowed to be installed on the same machine at the same time.
        /// </summary>
        private readonly ICollection<ProductMsiInfo> incompatibleProducts;

        /// <summary>
        /// Controls access to caching structures.
        /// </summary>
        private readonly object _cacheLock = new object();

        /// <summary>
        /// A cached copy of the list of components to install. null if the cache is invalid.
        /// </summary>
        private List<IInstallableComponent> cachedComponentsList;

        /// <summary>
        /// A dictionary mapping install components to the groups they're in.  Must
        /// be initialized via the CreateComponentToGroupMap method.
        /// </summary>
        private IDictionary<IInstallableComponent, IInstallableComponentGroup> cachedCompGroupMap;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="productName">Name of the product being installed</param>
        public InstallationManager(ProductName productName)
            : this(productName, null)
        { }

        /// <summary>
        /// Replaced by a new context on every DoAction call and null until the first one; all
        /// drivers and per-component helpers record failures, non-fatal errors and the reboot level
        /// through it.
        /// </summary>
        public InstallationContext InstallContext { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="productName">Name of the product being installed</param>
        /// <param name="incompatibleProducts">List of incompatible products</param>
        public InstallationManager(ProductName productName, ICollection<ProductMsiInfo> incompatibleProducts)
        {
            // A null product name is rejected at once because GetComponent uses it to pick the
            // product-specific MetaInstallerComponent, which the resume file name is built from.
            if (productName == null)
                throw new MetaInstallerException("Product name is missing", "ProductNameMissing");

            // A null list is replaced by an empty one, so SearchForIncompatibleProducts can loop
            // without a null check and simply finds nothing.
            if (incompatibleProducts == null)
                this.incompatibleProducts = new List<ProductMsiInfo>();
            else
                this.incompatibleProducts = incompatibleProducts;

            this.ProductName = productName;

            Log.TraceMsg("InstallationManager instantiated");
        }
        /// <summary>
        /// Drops both cached results under _cacheLock so the next order calculation and group map
        /// are rebuilt from the groups then passed in; DoAction calls this in its finally block
        /// after each dispatch.
        /// </summary>
        public void InvalidateCaches()
        {
            lock(_cacheLock)
            {
                cachedComponentsList = null;
                cachedCompGroupMap = null;
            }
        }

        /// <summary>
        /// Name of the DWORD value read and written by the DotNetInstalled property.
        /// </summary>
        private const string DotNetInstalledRegistryKey = "DotNetInstalled";
        /// <summary>
        /// Flag kept in HKLM under the Obrotro key as a DWORD; 1 means true and any other value
        /// means false. A missing key or value reads as false.
        /// </summary>
        public static bool DotNetInstalled
        {
            get
            {
                bool returnValue = false;

                // Any failure while reading, such as a value stored with a type that cannot be
                // cast to int, is logged and gives false.
                try
                {
                    using (var keyHKLM = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\", false))
                    {
                        // A missing key leaves the result false; a missing value reads as the
                        // default 0, which also gives false, so only a stored 1 gives true.
                        if (keyHKLM != null)
                            returnValue = ((int)keyHKLM.GetValue(DotNetInstalledRegistryKey, (object)0)) == 1;
                    }
                }
                catch (Exception exception)
                {
                    Log.TraceErr("exception in InstallationManager.cs DotNetInstalled() " + exception);
                }

                return returnValue;
            }
            set
            {
                // Failures are only logged, so a caller cannot tell whether the flag was saved.
                try
                {
                    // CreateSubKey opens the key or creates it; true is stored as 1 and false as
                    // 0, matching the getter's test for exactly 1.
                    using (var registryKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\"))
                    {
                        if (registryKey != null)
                            registryKey.SetValue(DotNetInstalledRegistryKey, value == true ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
                catch (Exception exception)
                {
                    Log.TraceErr("Unable to record 'DotNetInstalled' in the registry, error {0}", exception.Message);
                }
            }
        }

        /// <summary>
        /// Indicates if we are upgrading any component (this looks at all available components).
        /// </summary>
        public bool UpgradingAnyComponent
        {
            get
            {
                // Any() stops at the first component reporting UpgradeIsAvailable. Only components
                // already created through GetComponent are looked at, so the answer can change as
                // more of them are created.
                if (availableComponents != null && availableComponents.Values != null)
                    return availableComponents.Values.Any(x => x.UpgradeIsAvailable);
                return false;
            }
        }

        /// <summary>
        /// Whether to cancel component calculation or not. It is called upon
        /// when we are leaving the prereqs page, when the computation didn't finish
        /// in time in the background.
        /// </summary>
        public bool CancelComponentCalculation { get; set; }

        /// <summary>
        /// Location of the MetaInstaller on the disk
        /// </summary>
        private static string MetaInstallerRebootFolder
        {
            get
            {
                // Fixed folder under the all-users application data path; the trailing backslash
                // lets callers append a file name directly, as
                // PrepareInstallationToResumeAfterReboot does with the executable name.
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Obrotro\XenDesktopSetup\";
            }
        }

        public static bool IsXenAppInstalled()
        {
            // True when an MSI product with the upgrade code from MpsXenAppUpgradeCode is
            // installed at a version between MsiVersion.Min and MsiVersion.Max.
            return Msi.IsUpgradeCodeInstalled(MpsXenAppUpgradeCode, MsiVersion.Min, MsiVersion.Max);
        }

        public ProductName ProductName { get; private set; }

        private string ResumePrefsFileName
        {
            // Takes the Name of the product-specific meta-installer component with every space
            // removed and adds .xml, so a Name of 'Foo Bar' gives 'FooBar.xml'. Reading it creates
            // that component if it does not exist yet.
            get { return GetComponent(typeof(MetaInstallerComponent)).Name.Replace(" ", String.Empty) + ".xml"; }
        }

        public string ResumePrefsFilePath
        {
            get
            {
                // The file written before a reboot and read back on the next start by
                // ReadUserPreferencesAndInitLog.
                return Path.Combine(MetaInstallerRebootFolder, ResumePrefsFileName);
            }
        }

        /// <summary>
        /// User interface to display progress to the user
        /// </summary>
        public IInstallationUI UI { get; set; }

        /// <summary>
        /// Upgrade code passed to Msi.IsUpgradeCodeInstalled by IsXenAppInstalled.
        /// </summary>
        public static string MpsXenAppUpgradeCode
        {
            get { return "{C05CE041-63DB-4467-B777-9FCB30013CA2}"; }
        }

        #region Install Actions

        /// <summary>
        /// Once the prerequisites have been added, this method will instruct the
        /// components to do the work.
        /// 
        /// As this is the main driver method, we'll put the logging statements here.
        /// </summary>
        /// <param name="componentGroups">Collection of all component groups</param>
        public InstallResult DoAction(ICollection<IInstallableComponentGroup> componentGroups)
        {
            // A fresh context per call keeps failures and reboot levels of an earlier run out of
            // this one. UI must be set before calling, since the drivers call InstallContext.UI
            // without null checks.
            InstallContext = new InstallationContext();
            InstallContext.UI = UI;

            // Passes the selected groups to the analytics session controller before any of the
            // early returns below.
            Analytics.Session.Controller.GetComponentGroups(componentGroups);
            Boolean ReconfigureAfterInstall = false;


            // A null collection always returns Success. An empty one returns Success only in
            // Install or an unlisted mode; Remove, Uninstall and Reconfigure go on with zero
            // groups, so Reconfigure can still reach the forced actions below.
            if (componentGroups == null
                    || (componentGroups.Count == 0
                    && InstallationEnvironment.InstallationMode != InstallMode.Remove
                    && InstallationEnvironment.InstallationMode != InstallMode.Uninstall
                    && InstallationEnvironment.InstallationMode != InstallMode.Reconfigure))
            {
                Log.TraceMsg("Installation component group list is null or empty, taking no action");
                return InstallResult.Success;
            }

            // In Reconfigure mode one reconfigurable group among the selection is enough to take
            // the normal reconfigure path further down.
            if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
            {
                Log.TraceMsg(string.Format("Reconfiguring ({0}) groups:", componentGroups.Count));
                foreach (IInstallableComponentGroup group in componentGroups)
                {
                    Log.TraceMsg("group:[" + group.Name + "] - " + (group.IsReconfigurable() ? "reconfigurable" : "not-reconfigurable"));
                    // The loop breaks on the first reconfigurable group, so later groups are not
                    // logged.
                    if (group.IsReconfigurable())
                    {
                        ReconfigureAfterInstall = true;
                        break;
                    }
                }

                // With nothing reconfigurable selected, including an empty selection, a fixed set
                // of components is still reconfigured when installed, and the method returns
                // Success without touching resume state, the component order or the group map.
                if (ReconfigureAfterInstall == false)
                {
                    Log.TraceMsg(string.Format("None of the ({0})selected component groups are reconfigurable.", componentGroups.Count));
                    // Each forced step runs only when some version of that component is installed.
                    // A failure inside ReconfigureComponent is recorded in InstallContext but does
                    // not change the Success returned below.
                    if (InstallationEnvironment.Manager.GetComponent<BrokerAgentComponent>().AVersionIsInstalled)
                    {
                        Log.TraceMsg("* Overriding ConfigureBrokerAgent...");
                        BrokerAgentComponent.ConfigureBrokerAgent();
                    }
                    if (InstallationEnvironment.Manager.GetComponent<RendezvousV2Component>().AVersionIsInstalled)
                    {
                        Log.TraceMsg("* Overriding RendezvousV2Component.Configure");
                        ReconfigureComponent(InstallationEnvironment.Manager.GetComponent<RendezvousV2Component>(), InstallContext);
                    }

                    if (InstallationEnvironment.Manager.GetComponent<WebSocketTokenComponent>().AVersionIsInstalled)
                    {
                        Log.TraceMsg("* Overriding WebSocketToken...");
                        // ReconfigureComponent installs the WebSocketToken component only when no
                        // version is present, which this check rules out, so here it only
                        // reconfigures.
                        ReconfigureComponent(InstallationEnvironment.Manager.GetComponent<WebSocketTokenComponent>(), InstallContext);
                    }

                    Log.TraceMsg("--- end of forced reconfigure actions ---");
                    return InstallResult.Success;
                }
            }
            // Clears any resume file and RunOnce entry left by an earlier run before new work
            // starts, so a reboot now does not restart a stale session.
            CancelPendingRebootResume();
            Log.TraceMsg("Installation action = {0}", InstallationEnvironment.InstallationMode);

            // save the component groups for resume purposes
            InstallationEnvironment.UserPrefs.ResumingGroups.Clear();
            // The resume list is cleared first and then refilled with assembly-qualified type
            // names so the groups can be found again by type after a reboot. Every element is cast
            // to InstallableComponentGroup here, so each selected group must derive from it.
            foreach (InstallableComponentGroup group in componentGroups)
                InstallationEnvironment.UserPrefs.ResumingGroups.Add(group.GetType().AssemblyQualifiedName);

            // Builds one log line with every group name quoted and followed by a comma, e.g.
            // Groups scheduled for action: 'A', 'B', .
            String logStr = "Groups scheduled for action: ";
            foreach (IInstallableComponentGroup group in componentGroups)
            {
                logStr += "'" + group.Name + "', ";
            }
            Log.TraceMsg(logStr);
            // The order can come back null when CancelComponentCalculation was set during the
            // calculation or the mode is unexpected; for an unlisted mode the switch below then
            // returns Aborted.
            List<IInstallableComponent> componentsToInstall = CalculateComponentInstallOrder(componentGroups);
            // Tells the drivers which group each component belongs to for the UI; prerequisites
            // and the meta-installer component map to null.
            IDictionary<IInstallableComponent, IInstallableComponentGroup> compGroupMap = CreateComponentToGroupMap(componentGroups);

            try
            {
                // Uninstall mode passes the empty-group check above but has no case here, so it
                // reaches the default and returns Aborted.
                switch (InstallationEnvironment.InstallationMode)
                {
                    case InstallMode.Install:
                        return DoInstallation(componentGroups, componentsToInstall, compGroupMap);
                    case InstallMode.Remove:
                        return DoRemove(componentsToInstall, compGroupMap);
                    case InstallMode.Reconfigure:
                        return DoReconfigure(componentsToInstall, compGroupMap);
                    default:
                        Log.TraceErr("Unknown installation mode has been specified. No action has been taken.");
                        return InstallResult.Aborted;
                }
            }
            catch (Exception ex)
            {
                // The drivers throw on user cancel with messages containing 'cancelled by user',
                // so matching that text records UserCanceled in analytics; every other exception
                // is recorded as Failed.
                if (ex.Message.Contains("cancelled by user"))
                    Analytics.Session.Controller.SetResult(
                        InstallResult.UserCanceled, 5);
                else
                    Analytics.Session.Controller.SetResult(
                        InstallResult.Failed, 7);

                // make sure we tell the UI to stop any retries / animations
                try
                {
                    // Error is set before ActionFailed so the UI has the cause when it stops; a
                    // failure inside the UI is only logged, so the original exception still
                    // propagates.
                    InstallContext.UI.Error = ex;
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception error)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + error);
                }

                throw; // re-throw original exception
            }
            finally
            {
                // Runs on every exit from the dispatch, returns and exceptions alike, so the next
                // DoAction computes order and map for its own groups.
                InvalidateCaches();

                // The meta-installer needs to restart after reboot. As meta-installer is now a temporary directory, by design all resources need to be removed. As meta-installer cannot remove itself, Windows will remove the containing temporary folder after reboot.:
                if (metainstallerNeedsDelete > 0)
                {
                    // The counter is above zero only when this run was resumed after a reboot
                    // (ReadUserPreferencesAndInitLog adds one) and did not schedule another resume
                    // (PrepareInstallationToResumeAfterReboot subtracts one). Resumed and finished
                    // gives 1, so the copied folder is queued for removal; resumed and rebooting
                    // again gives 0, so the copy stays for the next start.
                    CoreUtilities.RemoveDirectoryRecursiveDelayed(MetaInstallerRebootFolder);
                    // Reset so a later DoAction in the same process does not queue the same folder
                    // again.
                    metainstallerNeedsDelete = 0;
                }
            }
        }

        /// <summary>
        /// Review all Component Groups, to see if the machine can accommodate all of them.
        /// If any group fails the check, none of the groups will be installed.
        /// </summary>
        /// <param name="componentGroups">Collection of all component groups</param>
        /// <returns></returns>
        private bool CheckPlatform(ICollection<IInstallableComponentGroup> componentGroups)
        {
            // Starts true and only turns false; the loop does not stop at a failure, so every
            // unsupported group is recorded in the context, not just the first.
            bool success = true;

            // The UI shows the system check stage and, inside the loop, the group being checked.
            InstallContext.UI.CurrentComponentGroupAction = GroupAction.CheckingSystem;
            foreach (IInstallableComponentGroup compGroup in componentGroups)
            {
                InstallContext.UI.CurrentComponentGroup = compGroup;
                if (!compGroup.CanInstallOnThisMachine())
                {
                    MetaInstallerException exception =
                        new MetaInstallerException(
                            String.Format(CultureInfo.CurrentCulture,
                                          Properties.Resources.CannotInstallInvalidPlatform,
                                          compGroup.Name), "InvalidPlatform");
                    InstallContext.RecordInstallFailure(exception);
                    success = false;
                }
            }
            // Cleared so the UI does not keep showing the last checked group after the check.
            InstallContext.UI.CurrentComponentGroup = null;
            return success;
        }

        #endregion

        #region Process Components

        /// <summary>
        /// Returns the single instance this manager keeps per component type, creating it on first
        /// request, so repeated calls with one type give the same object and its state is shared by
        /// every caller.
        /// </summary>
        public IInstallableComponent GetComponent(Type componentType)
        {
            // Do some name hot-swapping so the caller doesn't need to know which specialized Component they need:
            if (componentType == typeof(MetaInstallerComponent))
            {
                // Only a request for the base MetaInstallerComponent type is redirected. With
                // ProductName.Server, GetComponent(typeof(MetaInstallerComponent)) returns the
                // ServerMetaInstallerComponent instance, cached under that subtype; a product not
                // listed here gets the base type itself.
                if (ProductName == ProductName.Vda)
                {
                    componentType = typeof(VdaMetaInstallerComponent);
                }
                else if (ProductName == ProductName.Server)
                {
                    componentType = typeof(ServerMetaInstallerComponent);
                }
                else if (ProductName == ProductName.PrintServer)
                {
                    componentType = typeof(PrintServerMetaInstallerComponent);
                }
                else if (ProductName == ProductName.UserCredential)
                {
                    componentType = typeof(UserCredentialMetaInstallerComponent);
                }
                else if (ProductName == ProductName.RemotePC)
                {
                    componentType = typeof(RemotePCMetaInstallerComponent);
                }
                else if (ProductName == ProductName.SPA)
                {
                    componentType = typeof(SPAMetaInstallerComponent);
                }
                else if (ProductName == ProductName.SR)
                {
                    componentType = typeof(SRMetaInstallerComponent);
                }
                else if (ProductName == ProductName.Connector)
                {
                    componentType = typeof(ConnectorMetaInstallerComponent);
                }
                else if (ProductName == ProductName.SSPR)
                {
                    componentType = typeof(SSPRMetaInstallerComponent);
                }
            }

            IInstallableComponent component;
            // Creation and insertion happen under one lock on the dictionary, so two threads
            // asking for the same new type cannot both add it and make Add throw on the duplicate
            // key.
            lock (availableComponents)
            {
                if (!availableComponents.TryGetValue(componentType, out component))
                {
                    try
                    {
                        // Activator needs a public constructor taking this manager. If creation
                        // fails nothing is stored, the error is logged and the exception reaches
                        // the caller.
                        component = (IInstallableComponent)Activator.CreateInstance(componentType, this);
                        availableComponents.Add(componentType, component);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("Error creating component: '{0}' Exception: '{1}'", componentType.ToString(), e.Message);
                        throw;
                    }
                }
            }

            return component;
        }

        /// <summary>
        /// Generic form of GetComponent(Type), so the same product redirection and caching apply.
        /// </summary>
        public T GetComponent<T>() where T : IInstallableComponent
        {
            return (T)GetComponent(typeof(T));
        }

        /// <summary>
        /// Reads Name with the resources culture switched to invariant and then restores the
        /// previous culture, giving a name that does not depend on the user's language for matching
        /// against command-line lists.
        /// </summary>
        public static string GetComponentInvariantName<T>(T component) where T : IInstallableComponent
        {
            CultureInfo currentCulture = Properties.Resources.Culture;
            Properties.Resources.Culture = CultureInfo.InvariantCulture;
            string name = component.Name;
            Properties.Resources.Culture = currentCulture;

            return name;
        }

        public string GetComponentInvariantName<T>() where T : IInstallableComponent
        {
            return GetComponentInvariantName(GetComponent<T>());
        }

        /// <summary>
        /// Matches the invariant name as is or with spaces removed, so a name 'Foo Bar' is excluded
        /// by either 'Foo Bar' or 'FooBar'. Unlike IsComponentInExcludeList it uses plain Contains
        /// and does not try the localized name.
        /// </summary>
        public bool IsComponentExcluded<T>() where T : IInstallableComponent
        {
		    string componentName = GetComponentInvariantName(GetComponent<T>());
		    var excludedComponentsList = InstallationEnvironment.UserPrefs.ExcludeComponentsList;
            return excludedComponentsList.Contains(componentName) || excludedComponentsList.Contains(componentName.Replace(" ", String.Empty));
        }

        /// <summary>
        /// Only looks in the cache and never creates anything, so false means the type has not been
        /// created through GetComponent yet, not that it is unknown.
        /// </summary>
        public bool TryGetComponent(Type componentType, out IInstallableComponent component)
        {
            if (availableComponents.TryGetValue(componentType, out component))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same lookup as the overload above, with the found component thrown away.
        /// </summary>
        public bool TryGetComponent(Type componentType)
        {
            IInstallableComponent component;
            return TryGetComponent(componentType, out component);
        }


        /// <summary>
        /// Creates the list of components to install including determining the installation
        /// order.
        /// 
        /// This function ensures that we have the right ordering by having all components execute
        /// their "Initialize()" method prior to ordering (we need to track dependencies).
        /// </summary>
        /// <param name="groupsToInstall">List of component groups for display progress</param>
        /// <returns>Installer components in the order that they need to be installed</returns>
        public List<IInstallableComponent> CalculateComponentInstallOrder(ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            Log.TraceMsg("CalculateComponentInstallOrder Entered");
            // Polls the lock every 20 ms instead of blocking, so a caller that sets
            // CancelComponentCalculation while another thread holds the lock gets null back. A
            // null result means no order was produced.
            while (!Monitor.TryEnter(this._cacheLock))
            {
                if (CancelComponentCalculation)
                    return null;

                Thread.Sleep(20);
                Log.TraceMsg("Waiting for _cacheLock)");
            }

            try
            {
                // A kept list is returned as it is, whatever groups are passed now;
                // InvalidateCaches is what forces a rebuild.
                if (cachedComponentsList != null)
                {
                    return cachedComponentsList;
                }

                // create an empty sortedComponentsList (empty at first, but fill it up completely by the end).
                // this ensures that 'sortedComponentsList' will have members not set to null
                List<IInstallableComponent> sortedComponentsList = new List<IInstallableComponent>();
                List<IInstallableComponent> prereqsList = new List<IInstallableComponent>();
                List<IInstallableComponent> downloadsList = new List<IInstallableComponent>();
                // Seeds every component created so far with false. The recursive walk ignores
                // anything missing from this map, so only components already created through
                // GetComponent before this call can enter the order.
                var hasBeenAdded = new Dictionary<IInstallableComponent, bool>();
                foreach (var component in availableComponents.Values)
                {
                    if (CancelComponentCalculation)
                    {
                        return null;
                    }
                    hasBeenAdded.Add(component, false);
                }
                // Groups are visited in collection order and each component after its
                // dependencies, giving a dependency-first order; hasBeenAdded keeps a shared
                // dependency to one entry.
                foreach (IInstallableComponentGroup group in groupsToInstall)
                {
                    CalculateComponentInstallOrder(group, ref prereqsList, ref downloadsList,
                                                   ref sortedComponentsList, ref hasBeenAdded, groupsToInstall);
                    if (CancelComponentCalculation) return null;
                }

                // Install layout: downloads, other prerequisites, then the group components with
                // the meta-installer component first, or last when upgrading, all with excluded
                // components removed. Downloads [D], prerequisites [P], components [A, B] give [D,
                // P, M, A, B], or [D, P, A, B, M] when upgrading.
                if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    IInstallableComponent metaInstaller = GetComponent(typeof(MetaInstallerComponent));

                    if (InstallationEnvironment.Upgrading)
                    {
                        // Move MetaInstaller to the end when upgrading
                        sortedComponentsList.Add(metaInstaller);
                    }
                    else
                    {
                        // Not upgrading: the meta-installer component goes in front of the group
                        // components, but once the lists are joined below it still follows every
                        // prerequisite.
                        sortedComponentsList.Insert(0, metaInstaller);
                    }
                    // Downloads go ahead of every other prerequisite, including the backup
                    // component that the recursive walk puts at the head of the prerequisite list.
                    prereqsList.InsertRange(0, downloadsList);

                    // remove all excluded components from consideration
                    FilterExcludedComponents(sortedComponentsList);
                    // Both lists are filtered before joining, so the meta-installer component is
                    // dropped too if its name is on the exclude list.
                    FilterExcludedComponents(prereqsList);

                    prereqsList.AddRange(sortedComponentsList);
                    return prereqsList;
                }
                // Reconfigure does not need to be ordered like install
                else if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
                {
                    // Reconfigure returns only the walk's group components in their walk order:
                    // prerequisites collected during the walk are not included, no meta-installer
                    // component is added and no exclusion filter runs.
                    return sortedComponentsList;
                }
                else if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
                {
                    // Takes off components still used by installed groups that stay; when
                    // calculation is cancelled it returns before changing the list and the check
                    // below then returns null.
                    FilterComponentsToRemove(groupsToInstall, ref sortedComponentsList);

                    // Determine whether MetaInstaller should be removed
                    bool removeMetaInstaller = true;
                    // The meta-installer component is removed only when no available group, other
                    // than ones ignored on uninstall or selected for removal, would still count as
                    // installed after removing this list; one such group keeps it.
                    foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                    {
                        if (!group.IgnoreOnUninstall
                            && group.RemovalStatus(sortedComponentsList) != InstallState.NotInstalled
                            && !groupsToInstall.Contains(group))
                        {
                            removeMetaInstaller = false;
                            break;
                        }

                        if (CancelComponentCalculation)
                            return null;
                    }

                    if (removeMetaInstaller)
                    {
                        IInstallableComponent metaInstaller = GetComponent(typeof(MetaInstallerComponent));
                        // Inserted at the front before the list is reversed, so it ends up as the
                        // last component removed.
                        sortedComponentsList.Insert(0, metaInstaller);
                    }

                    // remove all excluded components from consideration
                    sortedComponentsList.Reverse();
                    // The list was built dependency-first, so reversing removes dependents before
                    // what they depend on: [M, C, A] with A depending on C becomes [A, C, M].
                    FilterExcludedComponents(sortedComponentsList);
                    FilterExcludedComponents(prereqsList);

                    return sortedComponentsList;
                }
                // Should not hit here, just in case something goes wrong
                else
                {
                    // Uninstall mode and any other unlisted mode end here with null.
                    Log.TraceErr("Unexpected Installation mode {0} in CalculateComponentInstallOrder", InstallationEnvironment.InstallationMode);
                    return null;
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and rethrown; the finally below still releases the lock.
                Log.TraceErr("Failed to load cached objects {0}",e);
                throw;
            }
            finally
            {
                // Matches the successful TryEnter above; every return inside the try,
                // cancellations included, passes through here.
                Monitor.Exit(this._cacheLock);
            }
        }

        /// <summary>
        /// Removes in place every component whose localized or invariant name is on the exclude
        /// list; an empty exclude list returns before any name is read.
        /// </summary>
        public void FilterExcludedComponents(List<IInstallableComponent> components)
        {
            // If we don't have any components to exclude, just return
            if (InstallationEnvironment.UserPrefs.ExcludeComponentsList.Count <= 0)
                return;

            // The index advances only when nothing is removed, because RemoveAt moves the next
            // element into the current slot: [A, X, Y, B] with X and Y excluded checks index 1
            // three times and ends as [A, B].
            int index = 0;
            while (index < components.Count())
            {
                if (IsComponentInExcludeList(components[index]))
                {
                    Log.TraceMsg("Component {0} excluded from installation", GetComponentInvariantName(components[index]));
                    components.RemoveAt(index);
                }
                else
                {
                    index++;
                }
            }
        }

        /// <summary>
        /// Tries the displayed Name first and the invariant name second, so an exclude entry in
        /// either form matches; the comparison itself belongs to
        /// CoreUtilities.FindComponentNameInCollection.
        /// </summary>
        public static bool IsComponentInExcludeList(IInstallableComponent component)
        {
            var excludedComponentsList = InstallationEnvironment.UserPrefs.ExcludeComponentsList;
            bool isExcluded = CoreUtilities.FindComponentNameInCollection(component.Name, excludedComponentsList);
            if (!isExcluded)
            {
                isExcluded = CoreUtilities.FindComponentNameInCollection(GetComponentInvariantName(component), excludedComponentsList);
            }

            return isExcluded;
        }

        /// <summary>
        /// Same two-name check against the include-additional list; an empty list returns false
        /// before any name is read.
        /// </summary>
        public bool IsComponentInIncludeAdditionalList(IInstallableComponent component)
        {
            var includeAdditionalComponentsList = InstallationEnvironment.UserPrefs.IncludeAdditionalComponentsList;
            if (includeAdditionalComponentsList.Count == 0)
                return false;

            bool isIncluded = CoreUtilities.FindComponentNameInCollection(component.Name, includeAdditionalComponentsList);
            if (!isIncluded)
            {
                isIncluded = CoreUtilities.FindComponentNameInCollection(GetComponentInvariantName(component), includeAdditionalComponentsList);
            }

            return isIncluded;
        }

        #endregion

        #region InstallationPreparation

        /// <summary>
        /// Saves what a resumed run needs and arranges the restart: preferences go to the resume
        /// file, analytics are saved with PartialSuccessAndRebootNeeded, and the running program is
        /// copied to MetaInstallerRebootFolder so RunOnce points at that copy.
        /// </summary>
        private void PrepareInstallationToResumeAfterReboot()
        {
            InstallationEnvironment.WillContinueAfterReboot = true;
            InstallationEnvironment.UserPrefs.InstallationResuming = true;
            InstallationEnvironment.UserPrefs.CDRoot = InstallationEnvironment.CDRoot;
            InstallationEnvironment.UserPrefs.Upgrading = InstallationEnvironment.Upgrading;
            InstallationEnvironment.UserPrefs.ApplicationType = MetaInstallerApplication.ApplicationType;
            // Written after the flags above are set, so the file carries InstallationResuming true
            // with the current CDRoot, Upgrading and application type, which
            // ReadUserPreferencesAndInitLog restores.
            UserPreferences.WriteToXmlFile(InstallationEnvironment.UserPrefs, ResumePrefsFilePath);

            // log the new analytics stuff
            Analytics.Session.Controller.SaveToResumeAfterReboot(InstallResult.PartialSuccessAndRebootNeeded);

            Log.TraceMsg("InstallationManager.PrepareInstallationToResumeAfterReboot: Copying meta-installer to folder: {0}", MetaInstallerRebootFolder);
            CoreUtilities.CopyMetaInstallerToFolder(MetaInstallerRebootFolder);

            // With NoResume set, the file and copy are still made but no RunOnce value is written,
            // so nothing starts by itself after the reboot.
            if (!InstallationEnvironment.UserPrefs.NoResume)
            {
                // The copy's path is the reboot folder, which already ends with a backslash, plus
                // the current executable's file name.
                PrepareAutoRestart(MetaInstallerRebootFolder + Path.GetFileName(Application.ExecutablePath));
            }

            // Cancels the increment made when this run was itself resumed, so DoAction's finally
            // does not delete the folder the next start will run from.
            metainstallerNeedsDelete--;
        }

        /// <summary>
        /// Removal variant: saves the same state except Upgrading, copies nothing, points RunOnce
        /// at the executable where it already is, and leaves the delete counter alone.
        /// </summary>
        private void PrepareRemovalToResumeAfterReboot()
        {
            InstallationEnvironment.WillContinueAfterReboot = true;
            InstallationEnvironment.UserPrefs.InstallationResuming = true;
            InstallationEnvironment.UserPrefs.CDRoot = InstallationEnvironment.CDRoot;
            InstallationEnvironment.UserPrefs.ApplicationType = MetaInstallerApplication.ApplicationType;
            UserPreferences.WriteToXmlFile(InstallationEnvironment.UserPrefs, ResumePrefsFilePath);

            // log the new analytics stuff
            Analytics.Session.Controller.SaveToResumeAfterReboot(InstallResult.PartialSuccessAndRebootNeeded);

            if (!InstallationEnvironment.UserPrefs.NoResume)
            {
                PrepareAutoRestart(Application.ExecutablePath);
            }
        }

        /// <summary>
        /// Writes a value under the machine-wide RunOnce key, which Windows runs at the next start
        /// and then deletes; the leading '!' in the value name makes Windows delete it only after
        /// the command has run. Failure to open or create a key throws MetaInstallerException to
        /// the caller.
        /// </summary>
        private static void PrepareAutoRestart(string exePath)
        {
            RegistryKey runOnceKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion", true);
            if (runOnceKey == null)
            {
                throw new MetaInstallerException("Unable to open CurrentVersion registry key for writing", "CouldNotOpenRegistryKey");
            }

            // CreateSubKey opens RunOnce when it already exists; a null result is treated as
            // failure.
            RegistryKey subKey = runOnceKey.CreateSubKey("RunOnce", RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (subKey == null)
            {
                throw new MetaInstallerException("Unable to create the RunOnce registry key", "CouldNotCreateRegistryKey");
            }

            Log.TraceMsg("InstallationManager.PrepareAutoRestart: Adding string value to 'RunOnce' sub-key. Value Name: '!XenDesktopSetup', Value: '{0}'", exePath);
            subKey.SetValue("!XenDesktopSetup", exePath, RegistryValueKind.String);

            runOnceKey.Close();
            subKey.Close();
        }

        /// <summary>
        /// The resume file's presence is what marks this start as a resume after reboot. On that
        /// path preferences and environment are restored from the file and the file is deleted once
        /// the CD root checks out; on every path the log is initialized exactly once, since nothing
        /// can be logged before that.
        /// </summary>
        public void ReadUserPreferencesAndInitLog(string moduleName)
        {
            if (File.Exists(ResumePrefsFilePath))
            {
                try
                {
                    // read the saved preferences
                    InstallationEnvironment.UserPrefs = UserPreferences.ReadFromXmlFile(ResumePrefsFilePath);
                }
                catch (Exception e)
                {
                    // Early out, no log yet
                    Log.Init(moduleName);
                    // After a read failure the previous UserPrefs stay in place; the log is opened
                    // first so the error can be written.
                    Log.TraceErr("Problem restoring resume prefs after reboot, exception {0}", e.Message);
                }
                finally
                {
                    // Covers the successful read, where the catch did not run; the Initialized
                    // test prevents a second Init after a failed read.
                    if (!Log.Initialized)
                        Log.Init(moduleName);
                }

                try
                {
                    // perform all the restore actions to resume the installation
                    MetaInstallerApplication.RestartAfterReboot = true;

                    // A pending VDA removal retry restores only the Remove mode and application
                    // type. Otherwise the install state is restored and one resume is counted for
                    // the folder cleanup in DoAction.
                    if (InstallationEnvironment.UserPrefs.RetryRemoveVDA)
                    {
                        InstallationEnvironment.InstallationMode = InstallMode.Remove;
                        MetaInstallerApplication.ApplicationType = InstallationEnvironment.UserPrefs.ApplicationType;
                    }
                    else
                    {
                        InstallationEnvironment.CDRoot = InstallationEnvironment.UserPrefs.CDRoot;
                        InstallationEnvironment.UserPrefs.InstallationResuming = true;
                        InstallationEnvironment.Upgrading = InstallationEnvironment.UserPrefs.Upgrading;
                        MetaInstallerApplication.ApplicationType = InstallationEnvironment.UserPrefs.ApplicationType;

                        // Paired with the decrement in PrepareInstallationToResumeAfterReboot;
                        // DoAction's finally reads the result.
                        metainstallerNeedsDelete++;
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Problem copying resume prefs to installation environment, exception {0}", e.Message);
                }

                try
                {
                    // Deletion depends on the CD root check, so if the restored root cannot be
                    // verified the file stays and the next start is treated as a resume again.
                    VerifyCDRootAndDeleteResumeFilePath();
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed verify CD root and delete resume file path, exception {0}", e.Message);
                }
            }
            else
            {
                MetaInstallerApplication.RestartAfterReboot = false;
                // No resume file means a fresh start, so the log can be opened directly.
                Log.Init(moduleName);
            }
        }

        // If MetaInstaller has been restarted, verify the CD Root is correctly set. The Resume.xml file is only deleted once the CD root has been verified.
        private void VerifyCDRootAndDeleteResumeFilePath()
        {
            var fallbackRoot = InstallationEnvironment.CDRoot;
            // Only the success flag of VerifyCDRoot is used; on false the method returns and the
            // resume file is kept.
            if (!InstallationEnvironment.VerifyCDRoot(ref fallbackRoot))
                return;

            try
            {
                // A failed delete is logged and otherwise ignored.
                File.Delete(ResumePrefsFilePath);
                Log.TraceMsg("Successfully deleted Resume.xml file.");
            }
            catch (Exception e)
            {
                Log.TraceErr("Resume.xml file could not be deleted, exception {0}", e.Message);
            }
        }

        private void CancelPendingRebootResume()
        {
            // Undoes both parts of a scheduled resume, the XML file and the RunOnce value; a
            // missing file or value is normal and any error from removing them is ignored.
            Log.TraceEntryExit("InstallationManager.CancelPendingRebootResume(): Deleting file : '{0}', if that exists.", ResumePrefsFilePath);

            // Get rid of the Resume.xml file if it exists
            try
            {
                File.Delete(ResumePrefsFilePath);
            }
            catch (Exception)
            {
                // Ignore
            }

            // Get rid of the 'RunOnce' registry value that we use to autostart Meta-Installer post reboot.
            Log.TraceMsg("Deleting XenDesktopSetup command value from registry key: 'Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce'.");
            RegistryKey autoRestartKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", true);
            // A null key means RunOnce does not exist, so there is no value to delete.
            if (autoRestartKey != null)
            {
                try
                {
                    autoRestartKey.DeleteValue("!XenDesktopSetup");
                }
                catch (Exception)
                {
                    // Ignore
                }
                autoRestartKey.Close();
            }
        }

        #endregion

        #region Core Process Driver methods

        /// <summary>
        /// Runs an install in phases: platform check, VDA service checks, quiet-mode prechecks,
        /// initializing every component, installing them in order, then either raising the reboot
        /// level or configuring each component, and finally mapping the context's flags and reboot
        /// level to an InstallResult.
        /// </summary>
        private InstallResult DoInstallation(ICollection<IInstallableComponentGroup> componentGroups,
                                             List<IInstallableComponent> componentsToInstall,
                                             IDictionary<IInstallableComponent, IInstallableComponentGroup> compGroupMap)
        {
            InstallResult retVal = InstallResult.Failed;

            // One unsupported group stops the whole install before any service is touched or
            // component initialized.
            if (!CheckPlatform(componentGroups))
            {
                Log.TraceErr("Canceling deployment due to failed platform check.");
                Log.EventReason = "failed platform check";
                return InstallResult.FailedPrecheck;
            }

            // Services are disabled only when the order has no backup component; the stop calls
            // below run either way, and a service still running ends the install as
            // FailedPrecheck.
            if (CoreUtilities.IsVdaMetaInstaller)
            {
                if (componentsToInstall.Any(x => x is CtxBackupComponent) == false)
                {
                    CoreUtilities.DisableVdaServices();
                    CoreUtilities.DisableWindowsUpdateService();
                }

                if (CoreUtilities.StopVdaServices(true) == false)
                {
                    Log.TraceErr("The VDA Service is running. The installation / upgrade will fail. Installation / upgrade be aborted!!");
                    return InstallResult.FailedPrecheck;
                }

                if (CoreUtilities.StopWindowsUpdateService(true) == false)
                {
                    Log.TraceErr("The Windows Update Service is running. The installation / upgrade will fail. Installation / upgrade be aborted!!");
                    return InstallResult.FailedPrecheck;
                }

                // Do not install or upgrade VDA if an OS reboot is pending
                if (CoreUtilities.RebootNeeded(InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet, false, "obrotro"))
                {
                    // A pending OS reboot ends the install before any component runs and is
                    // reported to analytics as a closed package event.
                    Log.EventReason = "OS pending reboot exists";

                    string logStmt = "Terminating installation vda due to " + Log.EventReason;
                    Log.TraceErr(logStmt);

                    PkgEvent pkgEvent =
                        Session.Controller.NewPkgEvent("HW LowMe", "prechk",
                                                       this.GetType().Name);
                    Session.Controller.ClosePkgEvent(pkgEvent, 13,
                                                     logStmt, false);
                    return InstallResult.FailedPrecheck;
                }
            }
            // The estimate adds install and configure cost of every component, including ones
            // later skipped: costs of 3 + 1 and 2 + 0 give 6.
            InstallContext.UI.EstimatedTotalTime = componentsToInstall.Sum(
                component => component.InstallCost + component.ConfigureCost);
            Log.TraceMsg("Estimated time remaining: {0}", InstallContext.UI.EstimatedTotalTime);

            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Initializing;


            // do a bunch of quiet mode pre-checks to see if any dependancy issues need to be resolved
            // up front.
            if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
            {
                // Quiet-mode prechecks can stop the run; any result other than Success is returned
                // unchanged.
                InstallResult preQuietCheckConclusion =
                    PerformQuietChecks(componentGroups, componentsToInstall);

                if (preQuietCheckConclusion != InstallResult.Success)
                    return preQuietCheckConclusion;
            }

            // Warn users if some processes may cause an additional reboot or installation failure. This should run in both interactive and quiet mode
            CheckForLockedProcesses(componentsToInstall);

            // With the feature enabled, a first, non-resumed upgrade of a site that has the broker
            // services group and is not yet upgraded calls ConfigureSiteSADate before any
            // component changes.
            if (EnabledFeatures.CheckSiteStateBeforeUpgradePoi)
            {
                if (componentGroups.Any(x => x is BrokerServicesComponentGroup) && InstallationEnvironment.Upgrading && EnvTestHelper.GetSiteUpgradeStatus() == SiteUpgradeStatus.NotUpgraded && !InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    Log.TraceMsg("All set to Upgrade");
                    EnvTestHelper.ConfigureSiteSADate();
                }
            }

            // Every component is initialized before any is installed. The first initialization
            // failure returns Failed, and a UI cancel returns UserCanceled after recording it in
            // analytics.
            foreach (IInstallableComponent component in componentsToInstall)
            {
                // Each progress report from a component restarts the UI's action display; UI
                // errors are only logged so a progress event cannot break the install.
                component.ProgressChanged +=
                    (sender, e) =>
                    {
                        try { InstallContext.UI.ActionStarted(); }
                        catch (System.Exception exception)
                        {
                            Log.TraceErr("Error calling ActionStarted() in UI: " + exception);
                        }
                    };

                // compGroupMap must hold every component in the order, otherwise the indexer
                // throws KeyNotFoundException.
                InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                InstallContext.UI.CurrentComponent = component;
                if (!InitializeComponent(component, InstallContext))
                {
                    return InstallResult.Failed;
                }
                if (InstallContext.UI.Canceled)
                {
                    Session.Controller.SetResult(InstallResult.UserCanceled, 7);
                    return InstallResult.UserCanceled;
                }
            }
            Log.TraceMsg("All components initialized, starting installations.");

            bool completeSuccess = true;
            // If the context already holds a failure at this point, installation and configuration
            // are both skipped and the failure branch below decides the result.
            if (!InstallContext.InstallFailed)
            {
                InstallContext.UI.CurrentComponentGroupAction = GroupAction.Installing;
                InstallContext.UI.CurrentComponentGroup = null;

                foreach (IInstallableComponentGroup group in componentGroups)
                {
                    // Every group gets PrepareInstall before the first component installs.
                    group.PrepareInstall();
                }

                // Components install in computed order. Moving from a group to a component of
                // another group, or to a null entry, tells the UI the previous group finished;
                // moving from a null entry to a group does not, since the test skips a null
                // current group.
                foreach (IInstallableComponent component in componentsToInstall)
                {
                    if (InstallContext.UI.CurrentComponentGroup != null
                        && InstallContext.UI.CurrentComponentGroup != compGroupMap[component])
                    {
                        InstallContext.UI.AllGroupActionsFinished();
                    }
                    InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                    InstallContext.UI.CurrentComponent = component;
                    // With OnlyPrerequisites set, non-prerequisites are skipped but still become
                    // the UI's current component and group.
                    if (InstallationEnvironment.UserPrefs.OnlyPrerequisites && !component.IsPrerequisite)
                    {
                        Log.TraceMsg("Command line /ONLYPREREQS used. Skipping installation of " + component.Name);
                        continue;
                    }

                    // The first component that fails, or after which the reboot level has reached
                    // ImmediateReboot, ends the pass; the rest are not installed.
                    if (!InstallComponent(component, InstallContext))
                    {
                        completeSuccess = false;
                        break;
                    }
                    if (InstallContext.UI.Canceled)
                    {
                        // A cancel seen after a component finishes is thrown rather than returned,
                        // so DoAction's catch records UserCanceled and tells the UI.
                        throw new MetaInstallerException("Installation was cancelled by user.", "Canceled");
                    }
                }
                Log.TraceMsg("Install tasks for this session have finished.");

                if (InstallContext.UI.CurrentComponentGroup != null)
                {
                    InstallContext.UI.AllGroupActionsFinished();
                }

                if (CoreUtilities.IsVdaMetaInstaller && completeSuccess)
                {
                    // Saved service start types are restored and the services started only after a
                    // complete install pass.
                    CoreUtilities.RestoreSavedServiceStartTypeAndStart(InstallationEnvironment.UserPrefs.WuauservServiceStartType);
                    CoreUtilities.RestoreSavedServiceStartTypeAndStart(InstallationEnvironment.UserPrefs.VdaServiceStartType);
                }

                if (completeSuccess && !InstallContext.InstallFailed)
                {
                    // completeSuccess is false whenever the pass broke early, including for an
                    // immediate reboot, so neither PostInstall nor configuration runs then.
                    foreach (IInstallableComponentGroup group in componentGroups)
                    {
                        group.PostInstall();
                    }

                    // Reboot before configuring, except for the VDA and Remote PC installers
                    if (InstallContext.RebootLevel == RebootLevel.LazyReboot && !(GetComponent(typeof(MetaInstallerComponent)) is VdaMetaInstallerComponent)
                                                                             && !(GetComponent(typeof(MetaInstallerComponent)) is RemotePCMetaInstallerComponent))
                    {
                        // A lazy reboot requested during install is raised to an immediate one, so
                        // configuration waits for the resumed run. VDA and Remote PC products
                        // configure now and keep the lazy reboot.
                        InstallContext.RecordRebootEvent(RebootLevel.ImmediateReboot, "Reboot before configuration");
                    }
                    else
                    {
                        Log.TraceMsg("About to start post install configuration tasks.");
                        InstallContext.UI.CurrentComponentGroupAction = GroupAction.Configuring;

                        try
                        {
                            // For the Server product a folder is created for the per-component
                            // traces started below; a failure to create it is only logged.
                            if (object.Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server) && !Directory.Exists(Path.Combine(Log.DefaultLogPath, "PIPC Log Files\\")))
                                Directory.CreateDirectory(Path.Combine(Log.DefaultLogPath, "PIPC Log Files\\"));
                        }
                        catch (Exception ex)
                        {
                            Log.TraceMsg("Non Fatal error. Exception creating Pipc log directory. Exception: {0}", ex.Message);
                        }

                        if (CoreUtilities.IsVdaMetaInstaller)
                        {
                            // The broker agent is configured directly before the configure loop
                            // when some version of it is installed.
                            if (InstallationEnvironment.Manager.GetComponent<BrokerAgentComponent>().AVersionIsInstalled)
                            {
                                BrokerAgentComponent.ConfigureBrokerAgent();
                            }
                        }

                        // The configure pass covers every component, even after a failure; a
                        // failure only clears completeSuccess.
                        foreach (IInstallableComponent component in componentsToInstall)
                        {
                            InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                            InstallContext.UI.CurrentComponent = component;

                            // retryCount is the number of attempts: 1 normally, 2 for Server. Only
                            // the final attempt passes lastTry true, so a failure is recorded
                            // once: with 2, attempt 1 passes false and attempt 2 passes true.
                            var retryCounter = 1;
                            var retryCount = 1;
                            if (object.Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
                            {
                                retryCount = 2;
                                var setupArgValues = new Dictionary<string, string>();
                                // The trace file is named after the component, so a component
                                // named Foo writes PipcLog-Foo.etl in the PIPC Log Files folder.
                                setupArgValues.Add("fileName", Path.Combine(Log.DefaultLogPath, "PIPC Log Files\\") + "PipcLog-" + component.Name + ".etl");
                                setupArgValues.Add("name", component.Name);

                                var args = new List<string>();
                                CoreUtilities.ExecuteLogSetupScript(setupArgValues, args);
                            }

                            var configured = false;
                            do
                            {
                                configured = ConfigureComponent(component, InstallContext, (retryCounter == retryCount));

                                retryCounter++;
                            }
                            while (retryCounter <= retryCount && configured == false);

                            if (object.Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
                            {
                                // The trace is stopped after the attempts whatever their outcome.
                                Log.TraceMsg("Stop Pipc tracing");
                                var setupArgValues = new Dictionary<string, string>();
                                setupArgValues.Add("name", component.Name);
                                var args = new List<string>();
                                args.Add("stop");
                                CoreUtilities.ExecuteLogSetupScript(setupArgValues, args);
                            }

                            if (configured == false)
                            { 
                                completeSuccess = false; 
                                // For Server a failed component's trace file path is added to the
                                // failed-log registry list.
                                if (object.Equals(InstallationEnvironment.Manager.ProductName, ProductName.Server))
                                   CoreUtilities.AppendToFailedLogRegistry(Path.Combine(Log.DefaultLogPath, "PIPC Log Files\\") + "PipcLog-" + component.Name + ".etl");
                            }
                        }
                    }
                }
            }
            // The flags are checked in a fixed priority: failure, non-fatal error, aborted, media
            // failure, then the success cases by reboot level.
            if (InstallContext.InstallFailed)
            {
                Log.TraceMsg("Installation failed");
                // A failure after a reboot was requested is reported as partial success needing a
                // reboot rather than plain failure.
                retVal = ((int)InstallContext.RebootLevel > (int)RebootLevel.NoReboot) ? InstallResult.PartialSuccessAndRebootNeeded : InstallResult.Failed;
                Session.Controller.SetResult(retVal, 10);

                try { InstallContext.UI.ActionFailed(); }
                catch (System.Exception error)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + error);
                }
            }
            else if (InstallContext.InstallNonfatalError)
            {
                // Non-fatal configure errors give SuccessRebootNeeded when a reboot was requested,
                // otherwise PartialSuccess; the UI still gets ActionFailed.
                retVal = ((int)InstallContext.RebootLevel > (int)RebootLevel.NoReboot) ? InstallResult.SuccessRebootNeeded : InstallResult.PartialSuccess;

                try { InstallContext.UI.ActionFailed(); }
                catch (System.Exception error)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + error);
                }
            }
            else if (InstallContext.InstallAborted)
            {
                InstallContext.UI.CurrentComponentGroup = null;
                InstallContext.UI.CurrentComponent = null;
                // The aborted flag comes from RecordInstallAsAborted, which InstallComponent and
                // ConfigureComponent use for components that cannot be installed or configured,
                // and is reported as UserCanceled.
                retVal = InstallResult.UserCanceled;
            }
            else if (InstallContext.InstallFailedMedia)
            {
                Log.TraceMsg("Installation failed due to media check failure");
                // Media failure is recorded by InstallComponent or ConfigureComponent when the
                // media cannot be found.
                retVal = InstallResult.FailedMedia;
                Session.Controller.SetResult(retVal, 11);

                try { InstallContext.UI.ActionFailed(); }
                catch (System.Exception error)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + error);
                }
            }
            else
            {
                InstallContext.UI.CurrentComponentGroup = null;
                InstallContext.UI.CurrentComponent = null;
                // Success needs a complete pass and no reboot. Incomplete with no reboot is
                // PartialSuccess; ImmediateReboot or higher schedules a resume; any level between
                // no reboot and ImmediateReboot gives SuccessRebootNeeded whether or not the pass
                // completed.
                if (completeSuccess && ((int)InstallContext.RebootLevel <= (int)RebootLevel.NoReboot))
                {
                    Log.TraceMsg("Installation completed successfully");
                    retVal = InstallResult.Success;

                    try { InstallContext.UI.AllActionsFinished(); }
                    catch (System.Exception error)
                    {
                        Log.TraceErr("Error calling AllActionsFinished(): " + error);
                    }
                }
                else if ((int)InstallContext.RebootLevel <= (int)RebootLevel.NoReboot)
                {
                    Log.TraceMsg("Installation partially complete");
                    retVal = InstallResult.PartialSuccess;
                }
                else if ((int)InstallContext.RebootLevel >= (int)RebootLevel.ImmediateReboot)
                {
                    retVal = InstallResult.PartialSuccessAndRebootNeeded;
                    Log.TraceMsg("Installation partially complete, reboot is required");
                    // Only this case arranges the automatic restart after a reboot.
                    PrepareInstallationToResumeAfterReboot();
                }
                else
                {
                    Log.TraceMsg("Installation complete, reboot needed");
                    retVal = InstallResult.SuccessRebootNeeded;
                }

                // This is deliberately done in case user did not initiate/actually reboot the OS.
                if ((GetComponent(typeof(MetaInstallerComponent)) is VdaMetaInstallerComponent)
                                        || (GetComponent(typeof(MetaInstallerComponent)) is RemotePCMetaInstallerComponent))
                {
                    // The environment mode is written only when the value does not exist yet, so
                    // an existing value is never overwritten.
                    if (!RegistryUtilities.CheckRegKeyRegValueExists(@"Software\Obrotro\MetaInstall", "VdaEnvironment"))
                        RegistryUtilities.SetRegValue(@"Software\Obrotro\MetaInstall", "VdaEnvironment", InstallationEnvironment.UserPrefs.VdaEnvironmentMode, RegistryValueKind.DWord);

                    InstallationEnvironment.UserPrefs.IsHdxMsiUpgrade = false;
                }
            }

            //install analytics
            ProcessInstallAnalytics();

            //Review the VDA Msi Summary Log.
            Msi.SummaryLogVdaMsiResult();

            // The analytics and MSI summary steps above run for every outcome that reaches the
            // end, failures included.
            return retVal;
        }

        /// <summary>
        /// Only reports. In quiet mode during an upgrade or removal it logs processes that may
        /// force an extra reboot or make the install fail, and always lets the run go on; in
        /// interactive mode it does nothing.
        /// </summary>
        private void CheckForLockedProcesses(List<IInstallableComponent> componentsToInstall)
        {
            if (UpgradingAnyComponent
                || InstallationEnvironment.Upgrading
                || InstallationEnvironment.InstallationMode == InstallMode.Remove)
            {

                if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet)
                    {
                    IList<LockingProcessInfo> processesGoingToCauseInstallationFailure = null;
                    IList<LockingProcessInfo> processesCanCauseAdditionalReboot =null;

                    // Only a missing native entry point is caught; a list not filled before that
                    // stays null and is skipped below.
                    try
                    {
                         processesGoingToCauseInstallationFailure = LockedResourceHelper.DetectProcessesThatMayCauseInstallationFailure(componentsToInstall);
                         processesCanCauseAdditionalReboot = LockedResourceHelper.DetectProcessesThatMayCauseAdditionalReboot();
                    }
                    catch (EntryPointNotFoundException ex)
                    {
                        Log.TraceException(ex);
                    }                   


                    if (processesCanCauseAdditionalReboot != null && processesCanCauseAdditionalReboot.Any())
                    {
                        string[] processesNames = processesCanCauseAdditionalReboot
                                                    .Select(x => x.ProcessName)
                                                    .ToArray();
                        // Names are joined with a comma and no space, e.g. 'a.exe,b.exe'.
                        string strProcessesNames = string.Join(",", processesNames);
                        Log.TraceMsg("WARNING! Some background processes may cause an additional restart, but continuing in quiet mode.\n Processes Affecting Installation: {0}.", strProcessesNames);
                    }

                    if (processesGoingToCauseInstallationFailure != null && processesGoingToCauseInstallationFailure.Any())
                    {
                        string[] processesNames = processesGoingToCauseInstallationFailure
                                                    .Select(x => x.ProcessName)
                                                    .ToArray();
                        string strProcessesNames = string.Join(",", processesNames);
                        Log.TraceMsg("ERROR! Some background processes may cause the installation to fail, but continuing in quiet mode.\n Processes Affecting Installation: {0}.", strProcessesNames);
                    }
                }
            }
        }

        /// <summary>
        /// Records the machine identity used by the analytics session.
        /// </summary>
        private static void ProcessInstallAnalytics()
        {
            // try to set the machine GUID and register reg settings
            RegSettings.IsMatch("Mac", CoreUtilities.GetMacAddress(), true);

            // The machine id is derived from the MAC address, read again for each use rather than
            // stored.
            Session.Controller.MachineGuid = EnvironmentTools.GetMacMachineId(
                CoreUtilities.GetMacAddress());

            // post install, set those reg values because
            //  a) mac address can change between test and install
            //  b) if we upload the analytics, we'll have good attributes in there for
            //      later analysis (future).
            try
            {
                RegSettings.Register("Mac", CoreUtilities.GetMacAddress());
                RegSettings.Register("MachineID", EnvironmentTools.GetMacMachineId(
                    CoreUtilities.GetMacAddress()).ToString("D"));
            }
            catch (Exception)
            {
                // don't care if reg set
            }
        }

        /// <summary>
        /// Runs the quiet-mode prechecks in a fixed order and returns the first failure as
        /// FailedPrecheck with Log.EventReason set. Two of them remove an installed package instead
        /// of failing when the matching acknowledgement is set; Success means every check passed,
        /// was bypassed or was acknowledged.
        /// </summary>
        private InstallResult PerformQuietChecks(ICollection<IInstallableComponentGroup> componentGroups, List<IInstallableComponent> componentsToInstall)
        {
            // Check for Media Foundation.
            if (!CoreUtilities.VdaPreCheckTests(CoreUtilities.VdaPreCheckTestsCase.WindowsN))
            {
                // This method is only called in quiet mode, so the test reduces to Upgrading: a
                // fresh install fails and an upgrade only logs and goes on.
                if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet && !InstallationEnvironment.Upgrading)
                {
                    Log.TraceErr("Canceling as Pre check failed due to missing Windows Media Feature. Command line /NO_MEDIAFOUNDATION_ACK is required to to acknowledge that Windows Media Feature is not installed and the installation should continue.");
                    Log.EventReason = "missing Windows Media Feature";
                    return InstallResult.FailedPrecheck;
                }
                else if (InstallationEnvironment.UserPrefs.UIMode == InstallUIMode.Quiet && InstallationEnvironment.Upgrading)
                {
                    Log.TraceMsg("Bypass Windows N/KN pre-check for Windows Media Feature on command line upgrade.");
                }
            }

            // don't allow upgrade / remove if we can't see the Euem key. See CTX215992.
            if (!CoreUtilities.VdaPreCheckTests(CoreUtilities.VdaPreCheckTestsCase.Euem))
            {
                // Unlike the other checks this one has no mode or product condition.
                Log.TraceErr("Canceling upgrade / remove as it will fail, can't access HKLM\\Software\\Wow6432Node\\Obrotro\\EUEM\\LoggedEvents. See CTX215992 for more information.");
                Log.EventReason = @"access HKLM\Software\Wow6432Node\Obrotro\EUEM, see CTX215992";
                return InstallResult.FailedPrecheck;
            }

            // check Visual C++ Redist Sp1 install state - not present or version mismatch | If upgrading, don't block the upgrade due to version mis match
            if (InstallationEnvironment.InstallationMode == InstallMode.Install && !CoreUtilities.VdaPreCheckTests(CoreUtilities.VdaPreCheckTestsCase.CppRuntime))
            {
                Log.TraceErr("Canceling as Pre check failed due to C++ Runtime. The C++ runtime is partial installed and its version is newer. Please install the latest Microsoft Visual C++ Redistributable Version manually.");
                Log.EventReason = "C++ Runtime is partial installed and newer";
                return InstallResult.FailedPrecheck;
            }
            // don't allow upgrade / remove if we can't locate the spooler service. See CTX241337.
            if (CoreUtilities.IsVdaMetaInstaller || object.Equals(InstallationEnvironment.Manager.ProductName, ProductName.PrintServer))
            {
                // The spooler check runs only for VDA or print server products on a non-resumed
                // install.
                if (InstallationEnvironment.InstallationMode == InstallMode.Install && InstallationEnvironment.UserPrefs.InstallationResuming == false && !CoreUtilities.VdaPreCheckTests(CoreUtilities.VdaPreCheckTestsCase.Spooler))
                {
                    Log.TraceErr("Canceling upgrade / remove as it will fail. See CTX241337 for more information.");
                    Log.EventReason = "Spooler not present, see CTX241337";
                    return InstallResult.FailedPrecheck;
                }
            }
            // If PvD is previously installed to the device, then abandon and abort the installation
            if (CoreUtilities.VdaPreCheckTests(CoreUtilities.VdaPreCheckTestsCase.IsPvdInstalled))
            {
                // An installed package found by this test blocks the install unless acknowledged;
                // with the acknowledgement it is removed through the current context and the
                // checks go on.
                if (InstallationEnvironment.UserPrefs.RemovePvdAck)
                {
                    CoreUtilities.RemovePvdMsi(InstallContext);
                }
                else
                {
                    Log.TraceErr("Canceling as Pre check failed due to Personal vDisk is installed and must be removed. For more information, see CTX269199.");
                    Log.EventReason = "Personal vDisk is installed, see CTX269199";
                    return InstallResult.FailedPrecheck;
                }
            }
            if (CoreUtilities.VdaPreCheckTests(CoreUtilities.VdaPreCheckTestsCase.AppDiskPluginInstalled))
            {
                if (InstallationEnvironment.UserPrefs.RemoveAppDiskAck)
                {
                    // Same rule as above for the package found by the AppDiskPluginInstalled test.
                    CoreUtilities.RemoveAppDiskPluginMsi(InstallContext);
                }
                else
                {
                    Log.TraceErr("Canceling as Pre check failed due to AppDiskPlugin is installed and must be removed. For more information, see CTX270651");
                    Log.EventReason = "AppDiskPlugin is installed, see CTX270651";
                    return InstallResult.FailedPrecheck;
                }
            }
            // If the Workspace app is updating in the background, abort the installation.
            if (CoreUtilities.VdaPreCheckTests(CoreUtilities.VdaPreCheckTestsCase.CWAAutoUpdate) == false)
            {
                Log.TraceErr("Aborting the installation as it appears that Obrotro Workspace Application is updating. Please rerun the installation once Obrotro Workspace Application has completed updating.");
                Log.EventReason = "Obrotro Workspace Application is updating.";
                return InstallResult.FailedPrecheck;
            }

            // Broker services checks apply only to a non-resumed run: an upgrade with an
            // unsupported site configuration fails, otherwise an install compares physical memory
            // with the group's requirement.
            if (componentGroups.Any(x => x is BrokerServicesComponentGroup) && InstallationEnvironment.UserPrefs.InstallationResuming == false)
            {
                if (InstallationEnvironment.Upgrading && EnvTestHelper.IsUnsupportedSiteConfigurationPresent())
                {
                    Log.TraceErr(String.Format(CultureInfo.InvariantCulture, Properties.Resources.UnsupportedConfiguration, Log.DefaultLogPath));
                    Log.EventReason = "Unsupported Site Configuration Present";
                    return InstallResult.FailedPrecheck;
                }
                else if (InstallationEnvironment.InstallationMode == InstallMode.Install)
                {
                    IInstallableComponentGroup brokerServicesGroup = componentGroups.FirstOrDefault(x => x is BrokerServicesComponentGroup);

                    string componentName = brokerServicesGroup != null
                                            ? brokerServicesGroup.GetType().Name
                                            : "Controller";
                    long requiredMemory = brokerServicesGroup != null
                                           ? brokerServicesGroup.TotalPhysicalMemoryRequired
                                           : 5120;

                    int systemPhysicalMemory = CoreUtilities.GetTotalPhysicalMemory();

                    // Both figures are used as returned by GetTotalPhysicalMemory and
                    // TotalPhysicalMemoryRequired; 4096 against a requirement of 5120 fails the
                    // check.
                    if (systemPhysicalMemory < requiredMemory)
                    {
                        Log.TraceMsg(string.Format(CultureInfo.CurrentCulture, Properties.Resources.WarningPhysicalMemoryCheck));
                        string eventReason = "Required:" + requiredMemory.ToString(CultureInfo.InvariantCulture)
                                              + ",Actual:" + systemPhysicalMemory.ToString(CultureInfo.InvariantCulture);
                        Log.TraceMsg(eventReason);

                        // Without IgnoreHWCheckFailure low memory cancels with FailedPrecheck;
                        // with it the same analytics event is closed as 'ignore' and the install
                        // continues.
                        if (!InstallationEnvironment.UserPrefs.IgnoreHWCheckFailure)
                        {
                            PkgEvent pkgEvent =
                                Session.Controller.NewPkgEvent("HW LowMe", "prechk",
                                                               componentName);

                            Session.Controller.ClosePkgEvent(pkgEvent, systemPhysicalMemory,
                                                           "cancel", true);

                            Log.TraceMsg("Cancelling the installation");
                            Log.EventReason = eventReason;
                            return InstallResult.FailedPrecheck;
                        }
                        else
                        {
                            PkgEvent pkgEvent =
                                Session.Controller.NewPkgEvent("HW LowMe", "prechk",
                                                               componentName);

                            Session.Controller.ClosePkgEvent(pkgEvent, systemPhysicalMemory,
                                                           "ignore", false);

                            Log.TraceMsg("Moving forward with the installation");
                        }
                    }
                }
            }

            // For a non-resumed upgrade of a broker services site, the database prechecks can stop
            // the run, while the Independent Monitor check only turns off
            // InstallMonitorNewFeatures.
            if (EnabledFeatures.CheckSiteStateBeforeUpgradePoi)
            {
                // If we are upgrading a controller site make sure we test the environment.
                if (componentGroups.Any(x => x is BrokerServicesComponentGroup) && InstallationEnvironment.Upgrading && !InstallationEnvironment.UserPrefs.InstallationResuming)
                {
                    InstallResult ret = PerformDbPrechecks();
                    if (ret != InstallResult.Success)
                    {
                        return ret;
                    }

                    // This is for Independent Monitor Component, Instead of failing the precheckes, we will continue the upgrade,
                    // but we will not Install "Personal Visibility for Admin" feature.
                    if (PerformDBCheckForIndependentMonitor() != InstallResult.Success)
                    {
                        // Set this flag to false, so that monitor new features will be ignored during upgrade
                        InstallationEnvironment.UserPrefs.InstallMonitorNewFeatures = false;
                    }
                }
            }

            return InstallResult.Success;
        }

        /// <summary>
        /// Any result other than Success, and any exception, give FailedPrecheck; the caller treats
        /// that as a reason to skip new monitor features, not to stop.
        /// </summary>
        private static InstallResult PerformDBCheckForIndependentMonitor()
        {
            try
            {
                // Check whether the DB version is supported for Independent Monitor or not.
                EnvTestHelper.DBVersionResult dbVersion = EnvTestHelper.IsDBVersionSupportedForIndependentMonitor();
                if (dbVersion != EnvTestHelper.DBVersionResult.Success)
                {
                    Log.TraceErr("DB version is not supported for Independent Monitor.");
                    return InstallResult.FailedPrecheck;
                }
                return InstallResult.Success;
            }
            catch
            {
                return InstallResult.FailedPrecheck;
            }
        }

        /// <summary>
        /// Checks the database version, then the SQL LocalDB version, then runs the site
        /// environment tests and records their outcome in the site upgrade analytics. Returns
        /// FailedPrecheck when a version check fails without the ignore flag, or when the tests did
        /// not pass on a site not yet upgraded.
        /// </summary>
        private static InstallResult PerformDbPrechecks()
        {
            Dictionary<TestDefinition, List<TestResult>> results;
            EnvTestHelper.DBVersionResult dbVersion;

            try
            {
                dbVersion = EnvTestHelper.IsDBVersionSupported();
                // LowerVersion always fails, even with IgnoreDBCheckFailure and without setting
                // EventReason; Unknown fails unless that flag is set; any other result continues.
                switch (dbVersion)
                {
                    case EnvTestHelper.DBVersionResult.LowerVersion:
                        return InstallResult.FailedPrecheck;
                    case EnvTestHelper.DBVersionResult.Unknown:
                        if (InstallationEnvironment.UserPrefs.IgnoreDBCheckFailure)
                        {
                            break;
                        }
                        Log.EventReason = "DB check failed";
                        return InstallResult.FailedPrecheck;
                    default:
                        //ignore, and run rest of environment prechecks
                        break;
                }
            }
            catch (Exception e)
            {
                // An exception during the version check follows the Unknown rule: it fails unless
                // IgnoreDBCheckFailure is set.
                Log.TraceErr(e.Message);
                if (!InstallationEnvironment.UserPrefs.IgnoreDBCheckFailure)
                {
                    Log.EventReason = "DB check failed";
                    return InstallResult.FailedPrecheck;
                }
            }

            try
            {
                dbVersion = EnvTestHelper.IsSqlLocalDBVersionSupported();

                // Only LowerVersion fails here, and only without the ignore flag; other
                // non-Success results continue.
                if (dbVersion != EnvTestHelper.DBVersionResult.Success)
                {
                    if (dbVersion == EnvTestHelper.DBVersionResult.LowerVersion)
                    {
                        if (!InstallationEnvironment.UserPrefs.IgnoreDBCheckFailure)
                        {
                            Log.EventReason = "SQL Local DB check failed";
                            return InstallResult.FailedPrecheck;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceErr(e.Message);
                if (!InstallationEnvironment.UserPrefs.IgnoreDBCheckFailure)
                {
                    Log.EventReason = "SQL Local DB check failed";
                    return InstallResult.FailedPrecheck;
                }
            }

            results = null;
            try
            {
                // Finish is called on both paths so the site upgrade record is closed even when
                // the tests throw; results is then null and the status branches below decide.
                results = EnvTestHelper.RunAllEnvironmentTests(null, null);
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.Finish();
            }
            catch (Exception e)
            {
                Analytics.SiteUpgradeController.Finish();
                results = null;
                Log.TraceException(e);
            }

            // The site status decides below how failing or missing results are recorded.
            SiteUpgradeStatus siteUpgradeStatus = EnvTestHelper.GetSiteUpgradeStatus();

            if (results != null && results.Any())
            {
                EnvTestHelper.ProcessResults(results);
                EnvTestHtmlReportHelper.ConstructTestReport(results);
                EnvTestHelper.PrintFailureDetails(results);
                Log.TraceMsg("Site Test Results HTML report is at " + Path.Combine(Log.DefaultLogPath, "PreliminarySiteTestResult.html"));

                // Failing means any failed test, or successes, not-run and warnings not adding up
                // to the total: a total of 10 with 8 passed, 1 not run, 0 warned and 0 failed
                // still fails because one test is unaccounted for.
                if (EnvTestHelper.FailedTestCount > 0 || EnvTestHelper.SuccessTestCount + EnvTestHelper.NotRunTestCount + EnvTestHelper.WarnTestCount != EnvTestHelper.TotalTestCount)
                {
                    CoreUtilities.AppendToFailedLogRegistry(Path.Combine(Log.DefaultLogPath, "PreliminarySiteTestResult.html"));
                    Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Fail");

                    // These branches only choose what is recorded; whether the upgrade stops is
                    // decided further down from the flag, the status and IsPass.
                    if (InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure)
                    {
                        Log.TraceMsg("IGNORE_SITE_TEST_FAILURE flag was set. So, ignoring {0} failed tests.", EnvTestHelper.FailedTestCount);
                        Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Ignore");
                        Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("IgnoreFlagSet");
                    }
                    else if (siteUpgradeStatus == SiteUpgradeStatus.Upgraded)
                    {
                        Log.TraceMsg("Failed site tests are ignored because one of the controllers is already upgraded.");
                        Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("AlreadyUpgraded");
                    }
                    else if (siteUpgradeStatus == SiteUpgradeStatus.PermissionDenied)
                    {
                        Log.TraceMsg("Not Enough Permissions to run one or more site tests.");
                        Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("PermissionDenied");
                    }
                    else
                    {
                        Log.TraceMsg("Cannot proceed with the upgrade because {0} site tests failed.", EnvTestHelper.FailedTestCount);
                    }
                }
                else
                {
                    Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Pass");
                }
            }
            else if (siteUpgradeStatus == SiteUpgradeStatus.Upgraded)
            {
                Log.TraceMsg("Site tests were not run.");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Ignore");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("NotRun");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
            }
            else if (siteUpgradeStatus == SiteUpgradeStatus.PermissionDenied)
            {
                Log.TraceMsg("Not Enough Permissions to run one or more site tests.");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Fail");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("PermissionDenied");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
            }
            else if (siteUpgradeStatus == SiteUpgradeStatus.ServiceNotRunning)
            {
                Log.TraceMsg("ObrotroConfigService or ObrotroEnvTestService or ObrotroDelegatedAdmin service is not running. Kindly start the services and retry again.");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Fail");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("ServiceNotRunning");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
            }
            else if(Obrotro.MetaInstaller.Analytics.SiteUpgradeController.GetIgnoreReason().Equals("ServiceInstanceIssue"))
            {
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Fail");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
            }
            else if(Obrotro.MetaInstaller.Analytics.SiteUpgradeController.GetIgnoreReason().Equals("NoEnvTests"))
            {
                Log.TraceMsg("Site Tests failed abnormally. Kindly restart the installer");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Fail");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
            }
            else
            {
                Log.TraceMsg("Site Tests failed abnormally. Kindly restart the installer");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Fail");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("Unknown");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResultMetrics(0, 0, 0, 0, 0);
            }

            // The ignore flag overrides whatever was recorded above.
            if (InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure)
            {
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetTestResult("Ignore");
                Obrotro.MetaInstaller.Analytics.SiteUpgradeController.SetIgnoreReason("IgnoreFlagSet");
            }

            // Read again so the latest status decides the telemetry upload and the final decision.
            siteUpgradeStatus = EnvTestHelper.GetSiteUpgradeStatus();

            // Upload Telemetry data if the site is not upgraded.
            if (siteUpgradeStatus != SiteUpgradeStatus.Upgraded)
            {
                try
                {
                    // Skipped for an already upgraded site; an upload error is only logged and
                    // never stops the upgrade.
                    Obrotro.MetaInstaller.Analytics.SiteUpgradeController.UploadSiteUpgradeTelemetry();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Failed to upload site tests telemetry data. Exception {0}", e.Message);
                }
            }

            // Stops only when failures are not ignored, the site is not already upgraded and the
            // recorded result is not a pass; a PermissionDenied case without the flag stops too,
            // since it was recorded as Fail.
            if (!InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure && siteUpgradeStatus != SiteUpgradeStatus.Upgraded && !Obrotro.MetaInstaller.Analytics.SiteUpgradeController.IsPass())
            {
                Log.TraceMsg("Site Tests failed. Terminating");
                Log.EventReason = "Site Tests failed";
                return InstallResult.FailedPrecheck;
            }

            return InstallResult.Success;
        }

        /// <summary>
        /// Initializes every component, then removes them in the given order and maps the context
        /// to a result. When a VDA removal failed twice, RemoveComponent sets the retry flag and
        /// this method can schedule a resumed run to remove it after a reboot.
        /// </summary>
        private InstallResult DoRemove(List<IInstallableComponent> componentsToRemove,
                                       IDictionary<IInstallableComponent, IInstallableComponentGroup> compGroupMap)
        {
            InstallResult retVal = InstallResult.Failed;

            if (CoreUtilities.IsVdaMetaInstaller && MetaInstallerApplication.RestartAfterReboot == true)
            {
                // On a VDA run resumed after a reboot the resume entries are cleared and the retry
                // flag reset, so this retry pass does not schedule itself again.
                CancelPendingRebootResume();
                InstallationEnvironment.UserPrefs.RetryRemoveVDA = false;
            }

            // Show the System Preparation stage.
            InstallContext.UI.EstimatedTotalTime = componentsToRemove.Sum(component => component.UninstallCost);
            Log.TraceMsg("Estimated time remaining: {0}", InstallContext.UI.EstimatedTotalTime);

            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Initializing;
            // Any initialization failure or UI cancel returns Failed; a cancel here is not
            // reported as UserCanceled.
            foreach (IInstallableComponent component in componentsToRemove)
            {
                if (!InitializeComponent(component, InstallContext))
                {
                    return InstallResult.Failed;
                }
                if (InstallContext.UI.Canceled)
                {
                    return InstallResult.Failed;
                }
            }


            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Removing;
            InstallContext.UI.CurrentComponentGroup = null;


            // Same group-change signalling as the install pass; the loop stops at the first
            // component whose removal fails or after which the reboot level has reached
            // ImmediateReboot, since RemoveComponent returns false in both cases.
            foreach (IInstallableComponent component in componentsToRemove)
            {
                if (InstallContext.UI.CurrentComponentGroup != null
                    && InstallContext.UI.CurrentComponentGroup != compGroupMap[component])
                {
                    InstallContext.UI.AllGroupActionsFinished();
                }

                InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                InstallContext.UI.CurrentComponent = component;

                if (!RemoveComponent(component, InstallContext))
                {
                    break;
                }
                if (InstallContext.UI.Canceled)
                {
                    throw new MetaInstallerException("Uninstallation was cancelled by user.", "Canceled");
                }
            }

            if (InstallContext.UI.CurrentComponentGroup != null)
            {
                InstallContext.UI.AllGroupActionsFinished();
            }

            if (InstallContext.InstallFailed)
            {
                Log.TraceMsg("Remove failed");
                // Any reboot level other than none turns a failure into partial success needing a
                // reboot; the analytics session is closed with that result.
                retVal = InstallContext.RebootLevel != RebootLevel.NoReboot ? InstallResult.PartialSuccessAndRebootNeeded : InstallResult.Failed;
                Session.Controller.Close(retVal);

                try { InstallContext.UI.ActionFailed(); }
                catch (System.Exception error)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + error);
                }
            }
            else
            {
                if ((MetaInstallerApplication.RestartAfterReboot == true) && (CoreUtilities.IsVdaMetaInstaller))
                {
                    // A resumed VDA removal always requests a lazy reboot, so it never ends with
                    // plain Success.
                    InstallContext.RecordRebootEvent(RebootLevel.LazyReboot, "LazyReboot requested");
                }
                
                if (InstallContext.RebootLevel == RebootLevel.NoReboot)
                {
                    Log.TraceMsg("Remove completed successfully");
                    retVal = InstallResult.Success;

                    try { InstallContext.UI.AllActionsFinished(); }
                    catch (System.Exception error)
                    {
                        Log.TraceErr("Error calling AllActionsFinished(): " + error);
                    }
                }
                else if (CoreUtilities.IsVdaMetaInstaller && InstallContext.RebootLevel == RebootLevel.LazyReboot && InstallationEnvironment.UserPrefs.RetryRemoveVDA == false)
                {
                    // A lazy reboot on VDA with no retry pending is a full success that needs a
                    // reboot.
                    Log.TraceMsg("Remove completed successfully. A reboot needed.");
                    retVal = InstallResult.SuccessRebootNeeded;
                }
                else if (CoreUtilities.IsVdaMetaInstaller && InstallationEnvironment.UserPrefs.RetryRemoveVDA == true)
                {
                    // A pending retry escalates to an immediate reboot and writes the resume state
                    // so the removal runs again after restart; this is reached only when some
                    // reboot level was already recorded, since no reboot returns Success above.
                    Log.TraceMsg("Remove partially complete. An immediate reboot needed.");
                    InstallContext.RecordRebootEvent(RebootLevel.ImmediateReboot, "Reboot before retry");
                    retVal = InstallResult.PartialSuccessAndRebootNeeded;
                    PrepareRemovalToResumeAfterReboot();
                }
                else
                {
                    // Every other reboot request, including any on non-VDA products, counts as
                    // partial success.
                    Log.TraceMsg("Remove partially complete");
                    retVal = InstallResult.PartialSuccessAndRebootNeeded;
                }
            }

            //Review the VDA Msi Summary Log.
            Msi.SummaryLogVdaMsiResult();

            return retVal;
        }

        /// <summary>
        /// Reconfigures, in the given order, each component that reports itself reconfigurable and
        /// stops at the first failure. It then maps the context to a result and, when the
        /// WebSocketToken component was not in the list but some version is installed, removes it.
        /// </summary>
        private InstallResult DoReconfigure(List<IInstallableComponent> componentsToReconfigure,
                                            IDictionary<IInstallableComponent, IInstallableComponentGroup> compGroupMap)
        {
            InstallResult retVal = InstallResult.Failed;

            // Show the System Preparation stage.
            InstallContext.UI.EstimatedTotalTime = componentsToReconfigure.Sum(component => component.ConfigureCost);
            Log.TraceMsg(string.Format("Estimated time to Reconfigure: {0}",InstallContext.UI.EstimatedTotalTime));

            // configure stage
            InstallContext.UI.CurrentComponentGroupAction = GroupAction.Configuring;
            foreach (IInstallableComponent component in componentsToReconfigure)
            {
                InstallContext.UI.CurrentComponentGroup = compGroupMap[component];
                InstallContext.UI.CurrentComponent = component;

                // Non-reconfigurable components are skipped with a log entry and no cost recorded.
                if (component.IsReconfigurable())
                {
                    // ReconfigureComponent returns false only when its install or reconfigure step
                    // threw, after recording the failure.
                    if (!ReconfigureComponent(component, InstallContext))
                    {
                        break;
                    }
                }
                else
                {
                    Log.TraceMsg("Component {0} is not Re-Configurable. Skipping component.", component.Name);
                }
            }

            // Called once for the whole pass, unlike install and remove, which signal each group
            // change.
            InstallContext.UI.AllGroupActionsFinished();

            if (InstallContext.InstallFailed)
            {
                Log.TraceMsg("Re-configure failed");
                // retVal still holds Failed here, so that is what the analytics session is closed
                // with.
                Session.Controller.Close(retVal);

                try
                {
                    InstallContext.UI.ActionFailed();
                }
                catch (Exception error)
                {
                    Log.TraceErr("Error calling ActionFailed(): " + error);
                }
            }
            else
            {
                Log.TraceMsg("Re-configuration of components completed successfully");
                // Any reboot request gives PartialSuccessAndRebootNeeded, except on VDA, where it
                // gives SuccessRebootNeeded.
                if (((int)InstallContext.RebootLevel > (int)RebootLevel.NoReboot))
                {
                    retVal = InstallResult.PartialSuccessAndRebootNeeded;

                    // the installer uses a lazy reboot for Reconfigure when the VDA has been installed
                    if (CoreUtilities.IsVdaMetaInstaller)
                    {
                        retVal = InstallResult.SuccessRebootNeeded;
                    }
                }
                else
                {
                    retVal = InstallResult.Success;
                }

                try
                {
                    InstallContext.UI.AllActionsFinished();
                }
                catch (Exception error)
                {
                    Log.TraceErr("Error calling AllActionsFinished(): " + error);
                }

                try
                {
                    // Errors from this removal are logged and do not change the result already
                    // chosen; a failure RemoveComponent records stays in the context.
                    if (!componentsToReconfigure.Any(x => x is WebSocketTokenComponent) && InstallationEnvironment.Manager.GetComponent<WebSocketTokenComponent>().AVersionIsInstalled)
                    {
                        //First Forced ReconfigureComponent will install WebSocketTokenComponent, Second Forced ReconfigureComponent will Reconfigure WebSocketTokenComponent and Remove certificate if required
                        Log.TraceMsg("* Removing WebSocketToken...");
                        RemoveComponent(InstallationEnvironment.Manager.GetComponent<WebSocketTokenComponent>(), InstallContext);
                    }
                }
                catch (Exception error)
                {
                    Log.TraceErr("* Removing WebSocketToken failed:" + error);
                }
            }
            
            return retVal;
        }

        #endregion Core Componennt methods

        #region Incompatible Product Search

        /// <summary>
        /// Static, so one answer is kept for the whole process and shared by every
        /// InstallationManager; null means no search has run yet.
        /// </summary>
        private static bool? foundIncompatibleProduct;
        public bool SearchForIncompatibleProducts()
        {
            // After the first search the kept answer is returned, even for a manager built with
            // another product list.
            if (foundIncompatibleProduct != null)
                return foundIncompatibleProduct.GetValueOrDefault();

            foundIncompatibleProduct = false;  // default is no incompatible products found.
            
            // The loop does not stop at a match, so every installed incompatible product is logged
            // and Log.EventReason ends up holding the last one found.
            foreach (ProductMsiInfo incompatibleProd in this.incompatibleProducts)
            {
                if (Msi.IsUpgradeCodeInstalled(incompatibleProd.UpgradeCode.ToString("B"), incompatibleProd.MinVersion, incompatibleProd.MaxVersion))
                {
                    string name = Msi.GetUpgradeCodeProperty(incompatibleProd.UpgradeCode.ToString("B"), Msi.ProductNameId);
                    // Falls back to the upgrade code's default string form when no product name
                    // can be read.
                    if (String.IsNullOrEmpty(name))
                    {
                        name = incompatibleProd.UpgradeCode.ToString();
                    }
                    Log.TraceMsg("Found incompatible product: {0}", name);
                    Log.EventReason = name;
                    foundIncompatibleProduct = true;
                }
            }

            return foundIncompatibleProduct.GetValueOrDefault();
        }
        #endregion

        #region Component and Component Group Actions

        /// <summary>
        /// Wraps component.Initialize with UI start and finish calls. An exception from Initialize
        /// is logged and returned as false without recording anything in the context; UI errors are
        /// only logged.
        /// </summary>
        private bool InitializeComponent(IInstallableComponent component, InstallationContext installContext)
        {
            Log.TraceMsg("About to initialize component '{0}'", component.Name);
            try { installContext.UI.ActionStarted(); }
            catch (System.Exception error)
            {
                Log.TraceErr("Error calling ActionStarted() in UI: {0}", error);
            }
            try
            {
                component.Initialize(this);
            }
            catch (Exception e)
            {
                Log.TraceErr("Failed to initialize component {0}. Ex: {1}", component.Name, e.Message);
                return false;
            }

            try { installContext.UI.ActionFinished(); }
            catch (System.Exception error)
            {
                Log.TraceErr("Error calling ActionFinished() in UI: " + error);
            }
            Log.TraceMsg("Successfully initialized component '{0}'", component.Name);

            return true;
        }

        /// <summary>
        /// Installs one component and says whether the pass may go on: false when the component is
        /// not on this media and not installed, when media is missing, or when Install or
        /// PostInstall throws, each recorded in the context differently; otherwise true unless the
        /// reboot level has reached ImmediateReboot.
        /// </summary>
        private static bool InstallComponent(IInstallableComponent component, InstallationContext installContext)
        {
            var currentMethod = MethodBase.GetCurrentMethod();
            Log.TraceEntryExit("{0}: Entry, component name = '{1}'", currentMethod.Name, component.Name);

            bool retVal;

            // a component that is not redistributed on this media cannot be installed
            if (component.IsRedistributed == false && component.AlreadyInstalled == false)
            {
                // A component missing from the media is fine if already installed; otherwise it is
                // recorded as aborted rather than failed.
                var exception = new ComponentInstallException(Properties.Resources.CannotInstallNotRedist, component.Name, "", 0, "Cannot install component because it is not redistributed on this media");
                installContext.RecordInstallAsAborted(exception);

                return false;
            }

            Log.TraceMsg("{0}: About to install component '{1}'", currentMethod.Name, component.Name);

            // check media and prompt if required
            if (!CheckMedia.CheckAndPromptForMedia())
            {
                // Missing media has its own record so the final result is FailedMedia.
                installContext.RecordInstallFailedMedia(new MetaInstallerException(Properties.Resources.CannotInstallMediaNotFound, "Media could not be located"));
                return false;
            }

            Log.TraceMsg("Media found, Continuing.");

            try
            {
                installContext.UI.ActionStarted();
            }
            catch (Exception error)
            {
                Log.TraceErr("Error calling ActionStarted() in UI: " + error);
            }

            try
            {
                // Already installed components, and ones that cannot install on this machine, are
                // passed over without error and still count their install cost as done.
                if (!component.AlreadyInstalled && component.CanInstallOnThisMachine())
                {
                    component.Install(installContext);
                    component.PostInstall();
                }
            }
            catch (Exception retException)
            {
                Log.TraceErr("{0}: Failed to install component '{1}'. {2}", currentMethod.Name, component.Name, retException.Message);
                installContext.RecordInstallFailure(retException);
                Log.TraceEntryExit("{0}: Exit", currentMethod.Name);

                return false;
            }

            try
            {
                installContext.UI.ActionFinished();
            }
            catch (Exception error)
            {
                Log.TraceErr("Error calling ActionFinished() in UI: " + error);
            }

            Log.TraceMsg("{0}: Installed component '{1}'", currentMethod.Name, component.Name);
            // Progress advances by the component's install cost, the same cost added into
            // DoInstallation's estimate.
            installContext.UI.RecordComponentStepsDone(component.InstallCost);

            // Numeric comparison of reboot levels: any level below ImmediateReboot lets the pass
            // continue, ImmediateReboot or higher ends it.
            retVal = (int)installContext.RebootLevel < (int)RebootLevel.ImmediateReboot;

            Log.TraceEntryExit("{0}: Exit (return {1})", currentMethod.Name, retVal);

            return retVal;
        }

        /// <summary>
        /// Reconfigures one installed component; the WebSocketToken component is installed first
        /// when no version is present. Returns false only when install or reconfigure throws, after
        /// recording the failure; a component still not installed is logged and returns true with
        /// no cost recorded.
        /// </summary>
        private static bool ReconfigureComponent(IInstallableComponent component, InstallationContext installContext)
        {
            if (component is WebSocketTokenComponent && !component.AVersionIsInstalled)
            {
                try
                {
                    // The installer Install() function re-extracts the install bits so the uninstaller will work later
                    component.Install(installContext);
                    component.PostInstall();
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to install component '{0}'. {1}", component.Name, e.Message);
                    installContext.RecordInstallFailure(e);
                    return false;
                }
            }

            // Read again after the install branch, so if that install made a version present,
            // Reconfigure also runs in the same call.
            if (component.AVersionIsInstalled == true)
            {
                Log.TraceMsg("About to Re-configure component '{0}'", component.Name);

                try
                {
                    installContext.UI.ActionStarted();
                }
                catch (Exception error)
                {
                    Log.TraceErr("Error calling ActionStarted() in UI: " + error);
                }

                try
                {
                    component.Reconfigure(installContext);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to Re-configure component '{0}'. {1}", component.Name, e.Message);
                    installContext.RecordInstallFailure(e);
                    return false;
                }

                try
                {
                    installContext.UI.ActionFinished();
                }
                catch (Exception error)
                {
                    Log.TraceErr("Error calling ActionFinished() in UI: " + error);
                }
                installContext.UI.RecordComponentStepsDone(component.ConfigureCost);
                Log.TraceMsg("Successfully Re-configured component '{0}'", component.Name);
            }
            else
            {
                Log.TraceMsg("Cannot Re-configure component '{0}' because it is not installed", component.Name);
            }

            return true;
        }


        /// <summary>
        /// Configures one installed component and tells the caller's retry loop whether it worked.
        /// On the last try a non-fatal MetaInstallerException is recorded as a non-fatal error and
        /// anything else as a failure. A component that is not installed is recorded as aborted, or
        /// skipped under OnlyPrerequisites, and still returns true.
        /// </summary>
        private static bool ConfigureComponent(IInstallableComponent component, InstallationContext installContext, bool lastTry = true)
        {
            // Written with ! and >= so a NaN cost skips configuration as well as any negative
            // cost; both return true with nothing recorded.
            if (!(component.ConfigureCost >= 0.0))
                return true;

            if (component.AlreadyInstalled)
            {
                Log.TraceMsg("About to configure component '{0}'", component.Name);

                // check media and prompt if required
                if (!CheckMedia.CheckAndPromptForMedia())
                {
                    // Media failure is recorded whatever lastTry says, and returns false.
                    installContext.RecordInstallFailedMedia(new MetaInstallerException(Properties.Resources.CannotInstallMediaNotFound, "Media could not be located"));
                    return false;
                }

                try
                {
                    installContext.UI.ActionStarted();
                }
                catch (Exception error)
                {
                    Log.TraceErr("Error calling ActionStarted() in UI: " + error);
                }

                try
                {
                    component.Configure(installContext);
                }
                catch (Exception e)
                {
                    Log.TraceErr("Failed to configure component '{0}'. {1}", component.Name, e.Message);
                    var me = e as MetaInstallerException;
                    // On an earlier attempt nothing is recorded, so a later successful attempt
                    // leaves no failure in the context.
                    if (!lastTry)
                    {
                        Log.TraceMsg("Suppress recording failure since we'll try again later.");
                    }
                    else if (me != null && !me.Fatal)
                    {
                        installContext.RecordInstallNonfatalError(component);
                    }
                    else
                    {
                        installContext.RecordInstallFailure(e);
                    }
                    return false;
                }

                try
                {
                    installContext.UI.ActionFinished();
                }
                catch (Exception error)
                {
                    Log.TraceErr("Error calling ActionFinished() in UI: " + error);
                }
                installContext.UI.RecordComponentStepsDone(component.ConfigureCost);
                Log.TraceMsg("Successfully configured component '{0}'", component.Name);
            }
            else if (!InstallationEnvironment.UserPrefs.OnlyPrerequisites || (InstallationEnvironment.UserPrefs.OnlyPrerequisites && component.IsPrerequisite))
            {
                // Reached when the component is not installed and either OnlyPrerequisites is off
                // or the component is a prerequisite, so it should have been installed by now; it
                // is recorded as aborted.
                string description = String.Format(CultureInfo.InvariantCulture, Properties.Resources.CannotConfigureNotInstalled, component.Name);

                var exception = new ComponentInstallException(description, component.Name, "", 0, "Cannot configure a component because it is not installed");
                installContext.RecordInstallAsAborted(exception);

                Log.TraceErr(description, component.Name);
            }
            else
            {
                Log.TraceMsg("Command line /ONLYPREREQS used. Skipping configuring of " + component.Name);
            }
            installContext.UI.RecordComponentStepsDone(component.ConfigureCost);
            return true;
        }

        /// <summary>
        /// Removes and cleans one component; prerequisites and components with no installed version
        /// are skipped. Returns false when removal or clean fails, with the failure recorded, or
        /// when the reboot level has reached ImmediateReboot; a VDA removal can instead defer
        /// itself until after a reboot and return true.
        /// </summary>
        private static bool RemoveComponent(IInstallableComponent component, InstallationContext installContext)
        {
            Log.TraceEntryExit("Remove action requested on component '{0}'", component.Name);

            if (component.IsPrerequisite)
            {
                Log.TraceMsg("Skipping removal of component '{0}' because it is a prerequisite.", component.Name);
            }
            else if (component.AVersionIsInstalled == false)
            {
                Log.TraceMsg("Skipping removal of component '{0}' because it is not installed.", component.Name);
            }
            else
            {
                Log.TraceMsg("About to remove component '{0}'", component.Name);

                try
                {
                    if (component.AVersionIsInstalled)
                    {
                        installContext.UI.ActionStarted();
                    }
                }
                catch (Exception e)
                {
                    Log.TraceErr("Error calling ActionStarted() in UI: " + e);
                }

                //Now do the uninstall action on the component
                try
                {
                    if (component.AVersionIsInstalled)
                    {
                        //the removal of the VDA and Remote PC component is deferred until after reboot when a VDA removal retry is pending.
                        if (component.Name == ProductName.Vda.ToString() || component.Name == ProductName.RemotePC.ToString())
                        {
                            if (InstallationEnvironment.UserPrefs.RetryRemoveVDA == true)
                            {
                                Log.TraceMsg("Skipping removal of {0} temporarily. {0} will be removed after reboot.", component.Name);
                                return true;
                            }
                        }
                        component.Remove(installContext);
                    }
                }
                catch (Exception retException)
                {
                    Log.TraceErr("Failed to remove component '{0}'. {1}", component.Name, retException.Message);
                    bool bIgnoreComponentFailure = false;

                    //if running MetaInstaller on the VDA in remove mode, and not already restarted after reboot, retry the removal once
                    if ((CoreUtilities.IsVdaMetaInstaller == true) && (InstallationEnvironment.InstallationMode == InstallMode.Remove) && (MetaInstallerApplication.RestartAfterReboot == false))
                    {
                        Log.TraceMsg("Retrying removal of component '{0}'", component.Name);
                        try
                        {
                            component.Remove(installContext);
                        }
                        catch (Exception retRetException)
                        {
                            // something went wrong with removal, it will be retried after reboot
                            Log.TraceErr("Failed to remove component '{0}'. {1} again", component.Name, retRetException.Message);
                            InstallationEnvironment.UserPrefs.RetryRemoveVDA = true;
              
                            return true;
                        }

                        Log.TraceMsg("Successfully removed component '{0}'", component.Name);
                        bIgnoreComponentFailure = true;
                    }

                    if (bIgnoreComponentFailure == false)
                    {
                        installContext.RecordInstallFailure(retException);
                        return false;
                    }
                }

                try
                {
                    installContext.UI.ActionFinished();
                }
                catch (Exception e)
                {
                    Log.TraceErr("Error calling ActionFinished() in UI: " + e);
                }

                Log.TraceMsg("Removed component '{0}'", component.Name);

                // Clean is skipped when the reboot level is ImmediateRebootBeforeConfigure; a
                // clean failure is recorded and ends the pass.
                if (installContext.RebootLevel != RebootLevel.ImmediateRebootBeforeConfigure)
                {
                    try
                    {
                        component.Clean(installContext);
                    }
                    catch (Exception retException)
                    {
                        Log.TraceErr("Failed to clean component '{0}'. {1}", component.Name, retException.ToString());
                        installContext.RecordInstallFailure(retException);
                        return false;
                    }
                    Log.TraceMsg("Cleaned component '{0}'", component.Name);
                }
            }
            installContext.UI.RecordComponentStepsDone(component.InstallCost);
            // Skipped components reach here too, so they count their cost and can still stop the
            // pass when the reboot level has reached ImmediateReboot.
            return ((int)installContext.RebootLevel < (int)RebootLevel.ImmediateReboot);
        }

        /// <summary>
        /// Maps each component of the given groups, plus all their dependencies, to the owning
        /// group, with null for prerequisites and the meta-installer component; the map is kept
        /// until InvalidateCaches.
        /// </summary>
        private IDictionary<IInstallableComponent, IInstallableComponentGroup>
            CreateComponentToGroupMap(ICollection<IInstallableComponentGroup> groups)
        {
            if (cachedCompGroupMap != null)
                return cachedCompGroupMap;

            Dictionary<IInstallableComponent, IInstallableComponentGroup> map =
                new Dictionary<IInstallableComponent, IInstallableComponentGroup>();

            // Pass 1: Map out all components
            foreach (IInstallableComponentGroup group in groups)
            {
                foreach (IInstallableComponent comp in group.Components)
                {
                    // A group's own component overwrites any earlier entry, while a dependency is
                    // set only when it has no entry yet. Groups G1 with A, which depends on C, and
                    // G2 with C: C first maps to G1 as a dependency, then G2's own C overwrites it
                    // to G2.
                    if (comp.IsPrerequisite)
                        map[comp] = null;
                    else
                        map[comp] = group;

                    foreach (IInstallableComponent dep in comp.AllDependencies)
                    {
                        // skip components that already exist in the map
                        // so that we don't overwrite the value we just calculated.
                        IInstallableComponentGroup value;
                        if (!map.TryGetValue(dep, out value))
                        {
                            // it doesn't exist in the map...
                            if (dep.IsPrerequisite)
                                map[dep] = null;
                            else
                                map[dep] = group;
                        }
                    }
                }
            }

            // Set the component of type MetaInstallerComponent as prerequisite
            IInstallableComponent metaInstaller =
                InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent));
            // Forced to null whatever a group set, so the drivers treat it like a prerequisite
            // when tracking the current group.
            map[metaInstaller] = null;

            cachedCompGroupMap = map;
            return map;
        }
        #endregion

        /// <summary>
        /// Method that performs the actual calculation of install order. The public
        /// method here is basically a wrapper around this one.
        /// </summary>
        /// <param name="group">Group to be in the calculation</param>
        /// <param name="prereqs">Prereq components being installed</param>
        /// <param name="downloads">Download components being installed</param>
        /// <param name="components">Components being installed</param>
        /// <param name="hasBeenAdded">List of components that have been added</param>
        /// <param name="groupsToInstall">Groups selected to install</param>
        private void CalculateComponentInstallOrder(IInstallableComponentGroup group, ref List<IInstallableComponent> prereqs,
                                                    ref List<IInstallableComponent> downloads,
                                                    ref List<IInstallableComponent> components,
                                                    ref Dictionary<IInstallableComponent, bool> hasBeenAdded,
                                                    ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            // Returns before the first component when cancelled; otherwise visits the group's
            // components in their listed order.
            if (CancelComponentCalculation) return;
            foreach (IInstallableComponent component in group.Components)
            {
                CalculateComponentInstallOrder(component, ref prereqs, ref downloads, ref components,
                                               ref hasBeenAdded, groupsToInstall);
            }
        }
        /// <summary>
        /// True when every group type in RequiredGroups is either selected for this run or
        /// available and already installed; no required groups gives true. Requiring G1 and G2 with
        /// G1 selected and G2 available but not installed gives false, as does a type that is
        /// neither selected nor available.
        /// </summary>
        private static bool CheckComponentGroupRequirementsOnInstall(IInstallableComponent component,
                                                                 ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            foreach (var groupType in component.RequiredGroups)
            {
                var groupPresent = groupsToInstall.Any(group => group.GetType() == groupType);

                if (!groupPresent)
                {
                    foreach (IInstallableComponentGroup availGroup in InstallationEnvironment.AvailableInstallationGroups)
                    {
                        if (availGroup.GetType() == groupType)
                        {
                            // break leaves groupPresent false, so a matching group that is not
                            // installed fails the requirement.
                            if (availGroup.InstallationStatus() == InstallState.NotInstalled)
                            {
                                //the group is not installed
                                break;
                            }

                            groupPresent = true;
                            break;
                        }
                    }
                }

                if (!groupPresent)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Queue the components to be installed by determining dependencies and group inclusions.
        /// by recursively calculating an install order for the components.
        /// </summary>
        /// <param name="component">Installable component to get the state for.</param>
        /// <param name="prereqs">List of Prereq components</param>
        /// <param name="downloads">List of  Download components.</param>
        /// <param name="components">List of components.</param>
        /// <param name="hasBeenAdded">List of components</param>
        /// <param name="groupsToInstall">Group of components to install.</param>
        private void CalculateComponentInstallOrder(IInstallableComponent component, ref List<IInstallableComponent> prereqs,
                                                    ref List<IInstallableComponent> downloads,
                                                    ref List<IInstallableComponent> components,
                                                    ref Dictionary<IInstallableComponent, bool> hasBeenAdded,
                                                    ICollection<IInstallableComponentGroup> groupsToInstall)
        {
            if (CancelComponentCalculation)
                return;

            // With NoPrerequisites set, a prerequisite is neither added nor marked, and its
            // dependencies are not visited through it.
            if (InstallationEnvironment.UserPrefs.NoPrerequisites && component.IsPrerequisite)
                return;

            // Only components known to this manager are considered
            if (hasBeenAdded.ContainsKey(component) == false)
                return;

            // Already visited components are skipped, so a dependency shared by several components
            // appears once.
            if (hasBeenAdded[component] == true)
                return;

            // Initialize runs before Dependencies is read, so a component's dependencies may
            // depend on its initialization.
            component.Initialize(this);

            foreach (IInstallableComponent dependency in component.Dependencies)
            {
                // In Remove mode prerequisite dependencies are not followed; otherwise every
                // dependency is visited first and so lands earlier in its list.
                if (!dependency.IsPrerequisite || InstallationEnvironment.InstallationMode != InstallMode.Remove)
                {
                    CalculateComponentInstallOrder(dependency, ref prereqs, ref downloads, ref components,
                                                   ref hasBeenAdded, groupsToInstall);
                }
            }

            bool requiredGroupPresent = false;

            // In Install mode only components that are missing, need configuring, or are
            // non-prerequisites during a resumed run are checked against their required groups;
            // any other stays excluded unless ReconfirmForInstallation says otherwise.
            if (InstallationEnvironment.InstallationMode == InstallMode.Install)
            {
                // Normal components are only installed if they are not already installed.
                //  Prerequisites don't have an associated groups; and can have any version we can support.
                if (!component.AlreadyInstalled || component.NeedsConfiguring || (component.IsPrerequisite == false && InstallationEnvironment.UserPrefs.InstallationResuming == true))
                    requiredGroupPresent = CheckComponentGroupRequirementsOnInstall(component, groupsToInstall);
            }
            else if (InstallationEnvironment.InstallationMode == InstallMode.Reconfigure)
            {
                // The WebSocketToken component is taken even when not installed, matching
                // ReconfigureComponent, which installs it in that case.
                if (component.AVersionIsInstalled || component is WebSocketTokenComponent)
                {
                    // skip all of this and just repair.
                    requiredGroupPresent = true;
                }
            }
            else if (InstallationEnvironment.InstallationMode == InstallMode.Remove)
            {
                if (component.AVersionIsInstalled)
                {
                    requiredGroupPresent = true;
                }
            }

            // The component gets the final say and may turn the decision either way.
            requiredGroupPresent = component.ReconfirmForInstallation(requiredGroupPresent);

            if (requiredGroupPresent)
            {
                if (component.IsPrerequisite)
                {
                    var shouldInstall = true;
                    // Two specific prerequisites are also gated by the InstallSqlServer and
                    // InstallRemoteAssistance preferences; these GetComponent calls create those
                    // components if they do not exist yet.
                    if (component == GetComponent(typeof (SqlExpressComponent)))
                    {
                        shouldInstall = InstallationEnvironment.UserPrefs.InstallSqlServer;
                    }
                    else if (component == GetComponent(typeof (RemoteAssistanceComponent)))
                    {
                        shouldInstall = InstallationEnvironment.UserPrefs.InstallRemoteAssistance;
                    }
                    if (shouldInstall)
                    {
                        // Downloads go to their own list, the backup component to the front of the
                        // prerequisites, and any other prerequisite to the end in visiting order.
                        if (component.IsDownload)
                        {
                            downloads.Add(component);
                        }
                        else if (component == GetComponent(typeof(CtxBackupComponent)))
                        {
                            // Ensure the CtxBackupComponent is the first prereq
                            prereqs.Insert(0, component);
                        }
                        else
                        {
                            prereqs.Add(component);
                        }
                    }
                }
                else
                {
                    components.Add(component);
                }
            }

            // Marked even when not added, so a rejected component is not reconsidered for another
            // group in the same calculation.
            hasBeenAdded[component] = true;
        }

        /// <summary>
        /// Only existing components will be removed. Also any component which is being consumed by an
        /// installed component group that is not being uninstalled will be a potential for removal.
        /// </summary>
        /// <param name="groupsToRemove">Group of components selected for uninstall</param>
        /// <param name="componentsToRemove">Selected components for uninstall</param>
        public void FilterComponentsToRemove(ICollection<IInstallableComponentGroup> groupsToRemove,
                                                   ref List<IInstallableComponent> componentsToRemove)
        {
            // For every created component, collects the installed groups that use it directly or
            // through AllDependencies, takes out the groups being removed, and keeps a component
            // on the removal list only if no group is left; a component requiring a group being
            // removed always stays on the list.
            var componentGroupDependencyMap = new Dictionary<IInstallableComponent, Dictionary<IInstallableComponentGroup, IInstallableComponentGroup>>(availableComponents.Count);

            foreach (IInstallableComponent component in availableComponents.Values)
            {
                if (CancelComponentCalculation)
                    return;

                componentGroupDependencyMap[component] = new Dictionary<IInstallableComponentGroup, IInstallableComponentGroup>();
            }

            foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
            {
                if (CancelComponentCalculation)
                    return;

                if (group.InstallationStatus() == InstallState.Installed)
                {
                    foreach (IInstallableComponent component in group.Components)
                    {
                        if (CancelComponentCalculation)
                            return;

                        // The indexer throws KeyNotFoundException for a component or dependency
                        // not created through this manager, so every installed group's components
                        // must already be in availableComponents.
                        componentGroupDependencyMap[component][group] = group;

                        foreach (IInstallableComponent dependency in component.AllDependencies)
                        {
                            if (CancelComponentCalculation)
                                return;

                            componentGroupDependencyMap[dependency][group] = group;
                        }
                    }
                }
            }

            var impactedComponents = new List<IInstallableComponent>();

            foreach (IInstallableComponent component in componentsToRemove)
            {
                var groupDict = componentGroupDependencyMap[component];

                foreach (InstallableComponentGroup group in groupsToRemove)
                {
                    if (CancelComponentCalculation)
                        return;

                    // A component that requires one of the removed groups loses all its users and
                    // is removed whatever other installed groups use it.
                    if (component.RequiredGroups.Any(groupType => group.GetType() == groupType))
                    {
                        groupDict.Clear();
                        break;
                    }

                    groupDict.Remove(group);
                }

                // there are groups that still use this component -- do not remove it
                if (groupDict.Count != 0)
                {
                    // Component C used by installed groups G1 and G2, with only G1 being removed,
                    // keeps G2 in its set, so C is taken off the removal list.
                    impactedComponents.Add(component);
                }
            }

            string componentList = "";
            foreach (IInstallableComponent impactedComponent in impactedComponents)
            {
                // Removal happens after the scan so the list is not changed while it is being
                // iterated.
                componentsToRemove.Remove(impactedComponent);
                componentList += "'"+impactedComponent.Name+"', ";
            }

            if (String.IsNullOrEmpty(componentList) == false)
                Log.TraceMsg("The following components have been unscheduled due to existing dependencies: {0}", componentList);
        }
        /// <summary>
        /// Evaluate modifications to the default paths specified in metachoice cfg file
        /// to the specified alternate paths.
        /// </summary>
        public void ModifyComponentDefaultPath()
        {
            // Applies preference-supplied path changes to components already created; an empty
            // alternate path drops the component from availableComponents, so later order
            // calculations no longer see it.
            if (InstallationEnvironment.UserPrefs.ComponentAlternatePaths.Count == 0)
                return;

            foreach (ComponentAlternatePath componentAlternatePath in InstallationEnvironment.UserPrefs.ComponentAlternatePaths)
            {
                // Type.GetType returns null for a name it cannot resolve, which for a type outside
                // the calling assembly usually means an assembly-qualified name is required; such
                // entries are only logged.
                Type component = Type.GetType(componentAlternatePath.ComponentName);
                if (component != null && availableComponents.ContainsKey(component))
                {
                    if (String.IsNullOrEmpty(componentAlternatePath.AlternatePath))
                    {
                        availableComponents.Remove(component);
                        Log.TraceMsg("Component removed from available components : {0} ", componentAlternatePath.ComponentName);
                    }
                    else
                    {
                        try
                        {
                            availableComponents[component].ChangeDefaultPath(componentAlternatePath.AlternatePath);
                            Log.TraceMsg("Component modified in available components : {0} : {1}", componentAlternatePath.ComponentName, componentAlternatePath.AlternatePath);
                        }
                        catch (NotImplementedException)
                        {
                            Log.TraceMsg("Component not implemented to change alternate paths : {0}", componentAlternatePath.ComponentName);
                            // A component without path-change support makes the whole call throw;
                            // changes made for earlier entries stay in effect.
                            throw new NotImplementedException("Component not implemented to change alternate paths : " + componentAlternatePath.ComponentName);
                        }
                    }
                }
                else
                {
                    Log.TraceMsg("Component not present/already installed : {0} .No change was made to the default path", componentAlternatePath.ComponentName);
                }
            }
        }
    }
}
