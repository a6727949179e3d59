using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Obrotro.MetaInstaller;

namespace Obrotro.VersionRepository
{
    /// <summary>
    /// Keeps the record of installed product and component versions, with a history of the
    /// install actions, in the registry under HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\VersionRepository:
    /// <code>
    /// VersionRepository\
    ///     &lt;product key&gt;\                  e.g. "Obrotro Virtual Desktop Agent"
    ///         ProductVersion = "7.15.0.100"
    ///         Components\
    ///             &lt;component name&gt; = "&lt;version&gt;"
    ///         History\
    ///             0000\                     one key an entry, numbered in the order added
    ///                 Action, Description, Time, Details (multi-string), Process, Result
    /// </code>
    /// Every method works on the default registry view of the process. Registry failures are
    /// logged and thrown to the caller; removing something that is not there does nothing.
    /// </summary>
    public static class VersionRepositoryManage
    {
        /// <summary>
        /// The repository's key, relative to HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string VersionRepositoryRegistryKey = @"SOFTWARE\Obrotro\VersionRepository";

        private const string ProductVersionValueName = "ProductVersion";
        private const string ComponentsKeyName = "Components";
        private const string HistoryKeyName = "History";

        private const string ActionValueName = "Action";
        private const string DescriptionValueName = "Description";
        private const string TimeValueName = "Time";
        private const string DetailsValueName = "Details";
        private const string ProcessValueName = "Process";
        private const string ResultValueName = "Result";

        /// <summary>
        /// The history entries this process added, by product key and action, so that every
        /// UpdateHistoryEntry of one run (one call for each MSI) lands on the same entry and an
        /// entry of an earlier run is never changed.
        /// </summary>
        private static readonly Dictionary<string, string> EntriesOfThisRun = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Creates the repository key if it is not there yet. An existing repository is kept as
        /// it is.
        /// </summary>
        public static void CreateVersionRepository()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VersionRepositoryRegistryKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                Log.TraceMsg("VersionRepository: repository key 'HKLM\\{0}' is in place.", VersionRepositoryRegistryKey);
            }
        }

        /// <summary>
        /// Deletes the repository key and everything under it.
        /// </summary>
        /// <param name="force">
        /// When false, the repository is kept while any product entry is still in it, because
        /// another product installed on the machine still uses it. When true, it is deleted
        /// whatever it holds.
        /// </param>
        public static void DestroyVersionRepository(bool force)
        {
            lock (SyncRoot)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(VersionRepositoryRegistryKey, false))
                {
                    if (key == null)
                    {
                        Log.TraceMsg("VersionRepository: no repository to destroy.");
                        return;
                    }

                    string[] products = key.GetSubKeyNames();
                    if (!force && products.Length > 0)
                    {
                        Log.TraceMsg("VersionRepository: repository kept, it still holds entries for '{0}'.", string.Join("', '", products));
                        return;
                    }
                }

                Registry.LocalMachine.DeleteSubKeyTree(VersionRepositoryRegistryKey, false);
                EntriesOfThisRun.Clear();
                Log.TraceMsg("VersionRepository: repository 'HKLM\\{0}' destroyed.", VersionRepositoryRegistryKey);
            }
        }

        /// <summary>
        /// Records the installed version of a product, replacing any earlier one. The repository
        /// and the product entry are created when missing.
        /// </summary>
        /// <param name="productKey">The product's entry name, e.g. "Obrotro Virtual Desktop Agent".</param>
        /// <param name="version">The product version, e.g. "7.15.0.100".</param>
        public static void AddUpdateProductVersionEntry(string productKey, string version)
        {
            CheckName(productKey, nameof(productKey));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProductKeyPath(productKey), RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                key.SetValue(ProductVersionValueName, version ?? string.Empty, RegistryValueKind.String);
            }
            Log.TraceMsg("VersionRepository: product '{0}' version set to '{1}'.", productKey, version);
        }

        /// <summary>
        /// Removes a product's entry, with its component versions and its history.
        /// </summary>
        /// <param name="productKey">The product's entry name.</param>
        public static void RemoveProductVersionEntry(string productKey)
        {
            CheckName(productKey, nameof(productKey));

            lock (SyncRoot)
            {
                Registry.LocalMachine.DeleteSubKeyTree(ProductKeyPath(productKey), false);

                string prefix = productKey + "|";
                foreach (string runKey in EntriesOfThisRun.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    EntriesOfThisRun.Remove(runKey);
                }
            }
            Log.TraceMsg("VersionRepository: product entry '{0}' removed.", productKey);
        }

        /// <summary>
        /// Records the installed version of one component of a product, replacing any earlier
        /// one. The product entry is created when missing.
        /// </summary>
        /// <param name="productKey">The product's entry name.</param>
        /// <param name="component">The component's name, e.g. its MSI ProductName.</param>
        /// <param name="version">The component version.</param>
        public static void AddUpdateComponentVersionEntry(string productKey, string component, string version)
        {
            CheckName(productKey, nameof(productKey));
            CheckName(component, nameof(component));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ComponentsKeyPath(productKey), RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                key.SetValue(component, version ?? string.Empty, RegistryValueKind.String);
            }
            Log.TraceMsg("VersionRepository: component '{0}' of '{1}' version set to '{2}'.", component, productKey, version);
        }

        /// <summary>
        /// Removes the version of one component of a product. A component or product that is not
        /// recorded is left alone.
        /// </summary>
        /// <param name="productKey">The product's entry name.</param>
        /// <param name="component">The component's name.</param>
        public static void RemoveComponentVersionEntry(string productKey, string component)
        {
            CheckName(productKey, nameof(productKey));
            CheckName(component, nameof(component));

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ComponentsKeyPath(productKey), true))
            {
                if (key == null)
                {
                    Log.TraceMsg("VersionRepository: no component versions recorded for '{0}'.", productKey);
                    return;
                }
                if (key.GetValue(component) == null)
                {
                    Log.TraceMsg("VersionRepository: component '{0}' of '{1}' is not recorded.", component, productKey);
                    return;
                }
                key.DeleteValue(component, false);
            }
            Log.TraceMsg("VersionRepository: component '{0}' of '{1}' removed.", component, productKey);
        }

        /// <summary>
        /// Starts the product's history with its first entry, whose result is set later by
        /// UpdateHistoryEntry. A product that already has history keeps it unchanged, so a later
        /// run, such as an upgrade, adds its own entry through UpdateHistoryEntry instead.
        /// </summary>
        /// <param name="productKey">The product's entry name.</param>
        /// <param name="action">The action the entry records, e.g. "Initial Install".</param>
        /// <param name="description">A readable description of the action.</param>
        /// <param name="time">When the action took place.</param>
        /// <param name="details">Further lines about the action, stored as a multi-string.</param>
        /// <param name="processName">The file name of the program that did the action.</param>
        public static void InitHistoryEntry(string productKey, string action, string description, DateTime time, string[] details, string processName)
        {
            CheckName(productKey, nameof(productKey));
            CheckName(action, nameof(action));

            lock (SyncRoot)
            {
                using (RegistryKey history = Registry.LocalMachine.CreateSubKey(HistoryKeyPath(productKey), RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (history.SubKeyCount > 0)
                    {
                        Log.TraceMsg("VersionRepository: history of '{0}' already started, no '{1}' entry added.", productKey, action);
                        return;
                    }

                    string entryName = AddHistoryEntry(history, action, description, time, details, processName);
                    EntriesOfThisRun[RunKey(productKey, action)] = entryName;
                    Log.TraceMsg("VersionRepository: history of '{0}' started with '{1}' entry {2}.", productKey, action, entryName);
                }
            }
        }

        /// <summary>
        /// Sets the result of the product's history entry for <paramref name="action"/> made in
        /// this run, adding that entry first when this run has none yet. Once an entry records a
        /// Failure, a later Success does not replace it: an action that failed for one component
        /// failed as a whole.
        /// </summary>
        /// <param name="productKey">The product's entry name.</param>
        /// <param name="action">The action, e.g. "Initial Install" or "Upgrade".</param>
        /// <param name="result">The outcome to record.</param>
        public static void UpdateHistoryEntry(string productKey, string action, HistoryEntryResults result)
        {
            CheckName(productKey, nameof(productKey));
            CheckName(action, nameof(action));

            lock (SyncRoot)
            {
                using (RegistryKey history = Registry.LocalMachine.CreateSubKey(HistoryKeyPath(productKey), RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    string runKey = RunKey(productKey, action);
                    string entryName;
                    RegistryKey entry = null;
                    try
                    {
                        if (EntriesOfThisRun.TryGetValue(runKey, out entryName))
                        {
                            entry = history.OpenSubKey(entryName, true);
                        }

                        if (entry == null)
                        {
                            entryName = AddHistoryEntry(history, action, action, DateTime.Now, new string[0], CurrentProcessFileName());
                            EntriesOfThisRun[runKey] = entryName;
                            entry = history.OpenSubKey(entryName, true);
                        }

                        string recorded = entry.GetValue(ResultValueName) as string;
                        if (result == HistoryEntryResults.Success &&
                            string.Equals(recorded, HistoryEntryResults.Failure.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            Log.TraceMsg("VersionRepository: '{0}' entry {1} of '{2}' keeps its Failure result.", action, entryName, productKey);
                            return;
                        }

                        entry.SetValue(ResultValueName, result.ToString(), RegistryValueKind.String);
                        Log.TraceMsg("VersionRepository: '{0}' entry {1} of '{2}' set to {3}.", action, entryName, productKey, result);
                    }
                    finally
                    {
                        entry?.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Writes a new history entry under the next free number and returns its key name, e.g.
        /// "0003" after "0000" to "0002". The Result value is left out until the outcome is known.
        /// </summary>
        private static string AddHistoryEntry(RegistryKey history, string action, string description, DateTime time, string[] details, string processName)
        {
            int next = 0;
            foreach (string name in history.GetSubKeyNames())
            {
                int number;
                if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number >= next)
                {
                    next = number + 1;
                }
            }

            string entryName = next.ToString("D4", CultureInfo.InvariantCulture);
            using (RegistryKey entry = history.CreateSubKey(entryName, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                entry.SetValue(ActionValueName, action, RegistryValueKind.String);
                entry.SetValue(DescriptionValueName, description ?? string.Empty, RegistryValueKind.String);
                // Round-trip format with the offset, e.g. 2017-02-01T10:00:00.0000000+01:00.
                entry.SetValue(TimeValueName, time.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
                entry.SetValue(DetailsValueName, (details ?? new string[0]).Where(d => d != null).ToArray(), RegistryValueKind.MultiString);
                entry.SetValue(ProcessValueName, processName ?? string.Empty, RegistryValueKind.String);
            }
            return entryName;
        }

        private static string CurrentProcessFileName()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    ProcessModule module = process.MainModule;
                    return module != null ? Path.GetFileName(module.FileName) : string.Empty;
                }
            }
            catch (Exception e)
            {
                Log.TraceMsg("VersionRepository: process file name not found: {0}", e.Message);
                return string.Empty;
            }
        }

        private static void CheckName(string name, string parameterName)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A version repository name must not be empty.", parameterName);
            }
        }

        private static string RunKey(string productKey, string action)
        {
            return productKey + "|" + action;
        }

        private static string ProductKeyPath(string productKey)
        {
            return VersionRepositoryRegistryKey + @"\" + productKey;
        }

        private static string ComponentsKeyPath(string productKey)
        {
            return ProductKeyPath(productKey) + @"\" + ComponentsKeyName;
        }

        private static string HistoryKeyPath(string productKey)
        {
            return ProductKeyPath(productKey) + @"\" + HistoryKeyName;
        }
    }
}
