/*
 * Wraps reads, writes, deletes and existence checks on keys and values under HKEY_LOCAL_MACHINE,
 * with every path given relative to that hive. Methods that open a RegistryKey close it in a
 * finally block or a using, so no handle outlives a call. GetRegValue, DeleteRegValue and the two
 * existence checks log the registry exceptions they expect and return a default, rethrowing
 * anything else. The write methods and CheckRegValue log and rethrow everything, while the removal
 * methods log and swallow every failure. SetRegValue and AppendToMultiString call
 * CheckRegKeyExists first to choose between creating and opening the key, and
 * CleanupRegistryOnWizardCancel uses it before removing the product key tree.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.IO;

namespace Obrotro.MetaInstaller
{
    public static class RegistryUtilities
    {
        /// <summary>
        /// Gets the specified registry value
        /// </summary>
        /// <param name="regKey">The registry key to be queried</param>
        /// <param name="keyName">The name of the value whose data is to be returned</param>
        /// <returns>The data of the name value in the key</returns>
        public static object GetRegValue(string regKey, string keyName)
        {
            RegistryKey key = null;
            object regValue = null;

            try
            {
                // Opened read-only. OpenSubKey returns null when the key is missing; regValue then
                // stays null and nothing is logged.
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);

                if (key != null)
                {
                    Log.TraceMsg("GetRegValue: Key Opened successfully. {0}", regKey);

                    // GetValue returns the raw data: a DWORD comes back as int, a string as
                    // string, a multi-string as string[]. A missing value name yields null, which
                    // the caller cannot tell apart from a missing key.
                    regValue = key.GetValue(keyName);
                    if (regValue == null)
                    {
                        Log.TraceMsg("GetRegValue: GetValue() failed {0} {1}", regKey, keyName);
                    }
                    else
                    {
                        Log.TraceMsg("GetRegValue: Key Name queried successfully {0} {1}", regKey, keyName);
                    }
                }
            }
            catch (ArgumentNullException argEx)
            {
                // ArgumentNullException derives from ArgumentException, so it has to be caught
                // first. With a null regKey this branch logs and the method returns null.
                Log.TraceErr("GetRegValue failed {0}:  null reference. {1}", regKey, argEx.Message);
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : name is longer than the maximum length allowed (255 characters). {2}", regKey, keyName, argEx.Message);
            }
            catch (SecurityException SecEx)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The user does not have the permissions required to read from the registry key. {2}", regKey, keyName, SecEx.Message);
            }
            catch (ObjectDisposedException ObjEx)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {2}", regKey, keyName, ObjEx.Message);
            }
            catch (IOException IOEx)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The RegistryKey that contains the specified value has been marked for deletion. {2}", regKey, keyName, IOEx.Message);
            }
            catch (UnauthorizedAccessException UAEx)
            {
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : The user does not have the necessary registry rights. {2}", regKey, keyName, UAEx.Message);
            }
            catch (Exception ex)
            {
                // Only exception types not listed above propagate. The listed ones are logged, and
                // the method returns null.
                Log.TraceErr("GetRegValue failed {0}: KeyName {1} : Unknown Exception {2}", regKey, keyName, ex.Message);
                throw;
            }
            finally
            {
                if (key != null)
                {
                    // Closing in finally releases the handle whether the read succeeded, found
                    // nothing or threw.
                    key.Close();
                }
            }
            // Null here covers a missing key, a missing value and any logged exception alike.
            return regValue;
        }

        /// <summary>
        /// Set a registry value
        /// </summary>
        /// <param name="regKey">The registry key to be set</param>
        /// <param name="keyName">The name of the value to be set</param>
        /// <param name="value">The data to be stored in the value</param>
        /// <exception cref="ArgumentNullException">if regKey is a null reference</exception>
        /// <exception cref="ArgumentException">if name is longer than the maximum length allowed(255) 
        /// OR The type of value did not match the registry data type specified by valueKind, therefore the data could not be converted properly.</exception>
        /// <exception cref="SecurityException">if the user does not have the permissions required to write to the registry key.</exception>
        /// <exception cref="ObjectDisposedException">if The containing RegistryKey is closed (Closed keys cannot be accessed)</exception>
        /// <exception cref="UnauthorizedAccessException">if The RegistryKey is read-only, and cannot be written to</exception>
        /// <exception cref="IOException">if The containing RegistryKey has been marked for deletion 
        /// OR The is a root level node and the operating system is Win2K or WinXP or Win2003</exception>
        public static void SetRegValue(string regKey, string keyName, object value, RegistryValueKind regValueKind)
        {
            RegistryKey key = null;

            try
            {
                // CheckRegKeyExists also reports true when opening the key raises
                // SecurityException, so such a key goes to the OpenSubKey branch rather than to
                // CreateSubKey.
                if (!CheckRegKeyExists(regKey))
                {
                    // CreateSubKey creates any missing keys along the path and returns the new key
                    // opened for writing.
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    // Opened with writable set to true, since SetValue on a read-only key throws
                    // UnauthorizedAccessException.
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey, true);
                }

                // If OpenSubKey returns null here, because the key disappeared after the existence
                // check, no value is written and nothing is logged or thrown.
                if (key != null)
                {
                    // SetValue converts value to regValueKind. A mismatch, such as a non-numeric
                    // string with RegistryValueKind.DWord, raises ArgumentException, which the
                    // catch below logs and rethrows.
                    key.SetValue(keyName, value, regValueKind);
                    Log.TraceMsg("SetRegValue: Registry value {0} set successfully {1} {2}", value, regKey, keyName);
                }
            }
            catch (ArgumentNullException argEx)
            {
                // Unlike GetRegValue, every catch here rethrows, so callers receive the original
                // exception after it has been logged.
                Log.TraceErr("SetRegValue failed {0}:  null reference. {1}", regKey, argEx.Message);
                throw;
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: name is longer than the maximum length allowed (255 characters) OR The type of value did not match the registry data type specified by valueKind, therefore the data could not be converted properly. {3}", regKey, keyName, value, argEx.Message);
                throw;
            }
            catch (SecurityException SecEx)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The user does not have the permissions required to write to the registry key. {3}", regKey, keyName, value, SecEx.Message);
                throw;
            }
            catch (ObjectDisposedException objEx)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {3}", regKey, keyName, value, objEx.Message);
                throw;
            }
            catch (UnauthorizedAccessException UAEx)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey is read-only, and cannot be written to. {3}", regKey, keyName, value, UAEx.Message);
                throw;
            }
            catch (IOException IOEx)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value has been marked for deletion OR The RegistryKey object represents a root-level node, and the operating system is Windows 2000, Windows XP, or Windows Server 2003. {3}", regKey, keyName, value, IOEx.Message);
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceErr("SetRegValue failed {0}: KeyName {1} : Value {2}: Unknown Exception {3}", regKey, keyName, value, ex.Message);
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }


        /// <summary>
        /// Appends the strings in value to a REG_MULTI_SZ value, creating the key and the value
        /// when they are absent. Existing entries keep their order and are followed by the new
        /// ones, and duplicates are kept, so {"a","b"} plus {"b","c"} becomes {"a","b","b","c"}.
        /// </summary>
        public static void AppendToMultiString(string regKey, string keyName, string[] value)
        {
            RegistryKey key = null;

            try
            {
                if (!CheckRegKeyExists(regKey))
                {
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey, true);
                }

                // A null value array skips both the write and the log. The key is still created or
                // opened, but it is left unchanged.
                if (key != null && value != null)
                {
                    // The direct cast expects the existing data to be a string[]. Any other kind,
                    // for example a DWORD read as int, raises InvalidCastException. Only the
                    // general catch handles it, so it is logged as unknown and rethrown.
                    string[] regValue = (string[])key.GetValue(keyName);
                    if (regValue == null)
                    {
                        // With no existing value, the new array is written as it is.
                        key.SetValue(keyName, value, RegistryValueKind.MultiString);
                    }
                    else
                    {
                        List<string> valueSet = new List<string>();
                        foreach (string oldEntry in regValue)
                        {
                            valueSet.Add(oldEntry);
                        }

                        foreach (string entry in value)
                        {
                            valueSet.Add(entry);
                        }

                        // The combined array replaces the old value in a single SetValue call.
                        key.SetValue(keyName, valueSet.ToArray(), RegistryValueKind.MultiString);
                    }
                    Log.TraceMsg("AppendToMultiString: Registry value {0} set successfully {1} {2}", value, regKey, keyName);
                }
            }
            catch (ArgumentNullException argEx)
            {
                Log.TraceErr("AppendToMultiString failed {0}:  null reference. {1}", regKey, argEx.Message);
                throw;
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: name is longer than the maximum length allowed (255 characters) OR The type of value did not match the registry data type specified by valueKind, therefore the data could not be converted properly. {3}", regKey, keyName, value, argEx.Message);
                throw;
            }
            catch (SecurityException SecEx)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The user does not have the permissions required to wtite to the registry key. {3}", regKey, keyName, value, SecEx.Message);
                throw;
            }
            catch (ObjectDisposedException objEx)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {3}", regKey, keyName, value, objEx.Message);
                throw;
            }
            catch (UnauthorizedAccessException UAEx)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The RegistryKey is read-only, and cannot be written to. {3}", regKey, keyName, value, UAEx.Message);
                throw;
            }
            catch (IOException IOEx)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: The RegistryKey that contains the specified value has been marked for deletion OR The RegistryKey object represents a root-level node, and the operating system is Windows 2000, Windows XP, or Windows Server 2003. {3}", regKey, keyName, value, IOEx.Message);
                throw;
            }
            catch (Exception ex)
            {
                Log.TraceErr("AppendToMultiString failed {0}: KeyName {1} : Value {2}: Unknown Exception {3}", regKey, keyName, value, ex.Message);
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Delete the specified registry value
        /// </summary>
        /// <param name="regKey">The registry key to be set</param>
        /// <param name="keyName">The name of the value to be removed</param>
        /// <returns>Indicates if the value was successfully deleted or not</returns>
        public static bool DeleteRegValue(string regKey, string keyName)
        {
            RegistryKey key = null;
            bool valueDeleted = false;
            try
            {
                // Opened writable, because DeleteValue needs write access to the key.
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey, true);

                if (key != null)
                {
                    // DeleteValue throws ArgumentException only if throwOnMissingvalue is true.
                    // Otherwise, it fails silently.
                    key.DeleteValue(keyName, false);
                    Log.TraceMsg("DeleteRegValue: Deleted {0} keyName:{1} successfully.", regKey, keyName);
                    // True only means the key was opened and DeleteValue ran. Because a missing
                    // value is tolerated, the result is also true when keyName did not exist; a
                    // missing key leaves it false.
                    valueDeleted = true;
                }
            }
            catch (ArgumentNullException argEx)
            {
                Log.TraceErr("DeleteRegValue failed {0}:  null reference. {1}", regKey, argEx.Message);
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: name is longer than the maximum length allowed (255 characters) OR is a null value. {2}", regKey, keyName, argEx.Message);
            }
            catch (SecurityException SecEx)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: The user does not have the permissions required to access the registry key in the specified mode. {2}", regKey, keyName, SecEx.Message);
            }
            catch (ObjectDisposedException objEx)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {2}", regKey, keyName, objEx.Message);
            }
            catch (UnauthorizedAccessException UAEx)
            {
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: The RegistryKey being manipulated is read-only. {2}", regKey, keyName, UAEx.Message);
            }
            catch (Exception ex)
            {
                // IOException is not listed above, so it reaches this catch and is rethrown along
                // with any other unexpected type.
                Log.TraceErr("DeleteRegValue failed {0}: KeyName {1}: Unknown Exception {2}", regKey, keyName, ex.Message);
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return valueDeleted;
        }

        /// <summary>
        /// CheckRegValue - checks whether a registry entry exists, and it's data is equal to a given value.
        /// NOTE: only supports Integers and Strings.
        /// int and string comparison implementation is in it's own method. revisit this implementation if types other than these need to be checked.
        /// </summary>
        /// <param name="regKey">the registry key path with the value to be used. eg. @"Software\Obrotro\InstallMetaInstaller"</param>
        /// <param name="regValue">the value name that is associated to the key and should be checked</param>
        /// <param name="value">the value that should be compared to the registry entry value. Currently supports string and integers.</param>
        /// <returns>If regKey is successfully opened, will return whether the regValue exists and equals value. If an exception is thrown or the regKey does not exist, will return false.</returns>
        public static bool CheckRegValue(String regKey, String regValue, Object value)
        {
            RegistryKey key = null;
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);

                if (key != null)
                {
                    // A missing value yields null and an immediate false. The finally block still
                    // closes the key.
                    Object storedValue = key.GetValue(regValue, null);

                    if (storedValue == null)
                    {
                        return false; //cancel out and return false
                    }

                    // The branch is chosen by the stored type, not by the type of value. DWORDs
                    // are read as int, and REG_SZ and REG_EXPAND_SZ as string. Other kinds, such
                    // as QWORD (long) or multi-string (string[]), match no branch and fall through
                    // to false.
                    Type valueType = storedValue.GetType(); //get the type of the stored value.

                    if (valueType == typeof(int))
                    {
                        // Unboxing value to int throws InvalidCastException when value is not a
                        // boxed int. A stored DWORD 5 compared against "5" is therefore logged and
                        // rethrown instead of returning false.
                        return ((int)storedValue == (int)value);
                    }
                    else if (valueType == typeof(String))
                    {
                        // The comparison is ordinal and ignores case, so a stored "Yes" equals
                        // "YES". A null value gives false, and a value that is not a string throws
                        // InvalidCastException.
                        return (((String)storedValue).Equals((String)value,
                            StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            catch (InvalidCastException inv)
            {
                // Both catches log and rethrow, so any exception raised while opening, reading or
                // comparing reaches the caller.
                Log.TraceErr("CheckRegValue: Type casting error reading registry value.\n{0}", inv.ToString());
                throw;
            }
            catch (Exception Ex)
            {
                Log.TraceErr("CheckRegValue: Error checking reg key, couldn't read registry key.\n{0}", Ex.ToString());
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            // Reached when the key is missing, or when the stored type is neither int nor string.
            return false;
        }

        /// <summary>
        /// determines whether the regKey passed is a valid reg key
        /// returns false if the reg key is invalid else true
        /// </summary>
        /// <param name="regKey"></param>
        /// <returns></returns>
        public static bool CheckRegKeyExists(string regKey)
        {
            RegistryKey key = null;
            bool regKeyExists = false;

            try
            {
                // A read-only open is enough to test presence; a null result means the key is
                // absent.
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);

                if (key != null)
                {
                    Log.TraceMsg("CheckRegKeyExists: RegKey {0}: Opened Registry Key successfully.", regKey);

                    regKeyExists = true;
                }
            }
            catch (SecurityException SecEx)
            {
                // A key that exists but cannot be read raises SecurityException, so it is counted
                // as present. Callers such as SetRegValue then try to open it instead of creating
                // it.
                regKeyExists = true;
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: The user does not have the permissions required to access the registry key in the specified mode. {1}", regKey, SecEx.Message);
            }
            catch (ArgumentNullException argEx)
            {
                Log.TraceErr("CheckRegKeyExists: Null reference. {0}", argEx.Message);
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: Name is longer than the maximum length allowed (255 characters). {1}", regKey, argEx.Message);
            }
            catch (ObjectDisposedException objEx)
            {
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: The RegistryKey is closed (closed keys cannot be accessed). {1}", regKey, objEx.Message);
            }
            catch (Exception Ex)
            {
                Log.TraceErr("CheckRegKeyExists: RegKey {0}: Unknown Exception. Error opening reg key. {1}", regKey, Ex.ToString());
                // IOException and UnauthorizedAccessException are not listed above, so they land
                // here and are rethrown.
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return regKeyExists;
        }

        /// <summary>
        /// Removes the product registry key tree after the wizard is cancelled during a fresh
        /// install, but only when no component group is installed. Upgrades and the other install
        /// modes are left untouched, and every failure is logged and swallowed so the cancellation
        /// carries on.
        /// </summary>
        public static void CleanupRegistryOnWizardCancel()
        {
            try
            {
                if (InstallationEnvironment.InstallationMode == InstallMode.Install && !InstallationEnvironment.Upgrading)
                {
                    Log.TraceMsg("Attempting to cleanup registries on Wizard cancel...");

                    // Any group whose state is not NotInstalled ends the method without deleting
                    // anything. Removal goes ahead only when every group reports NotInstalled.
                    foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                    {
                        if (group.InstallationStatus() != InstallState.NotInstalled)
                        {
                            Log.TraceMsg("Atleast one component group installed with this Product Key, hence nothing to delete.");
                            return;
                        }
                    }

                    // The as-cast yields null when no matching MetaInstallerComponent is returned.
                    // Reading ProductRegistryKeyPath then throws, and the outer catch logs the
                    // exception.
                    var item = InstallationEnvironment.Manager.GetComponent(typeof(MetaInstallerComponent)) as MetaInstallerComponent;
                    string productKeyPath = item.ProductRegistryKeyPath;

                    Log.TraceMsg("Found registry key to delete for component group {0}", productKeyPath);
                    // CheckRegKeyExists also returns true for an unreadable key, so any exception
                    // that DeleteSubKeyTree then raises is logged below.
                    if (RegistryUtilities.CheckRegKeyExists(productKeyPath))
                    {
                        // DeleteSubKeyTree removes the key together with all its subkeys and
                        // values.
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(productKeyPath);
                        Log.TraceMsg("Successfully deleted key");
                    }

                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("Could not delete registry keys: {0}", ex);
            }
        }

        /// <summary>
        /// checks whether a value of name "regValue" exists in the given registry key
        /// </summary>
        /// <param name="regKey">registry key to open</param>
        /// <param name="regValue">the name of the value to search for</param>
        /// <returns>true if regValue exists in regKey, or if access to regKey is denied</returns>
        public static bool CheckRegKeyRegValueExists(string regKey, string regValue)
        {
            RegistryKey key = null;
            bool regKeyRegValueExists = false;

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey);

                if (key != null)
                {
                    Log.TraceMsg("CheckRegKeyRegValueExists: RegKey {0}: Opened Registry Key successfully.", regKey);

                    // GetValue with a null default returns null only when the value is absent, so
                    // a value of any kind counts as existing.
                    if (key.GetValue(regValue, null) == null)
                    {
                        Log.TraceMsg("CheckRegKeyRegValueExists: RegValue {0}: Does not exist.", regValue);
                    }
                    else
                    {
                        Log.TraceMsg("CheckRegKeyRegValueExists: RegValue {0}: Exists", regValue);
                        regKeyRegValueExists = true;
                    }
                }
            }
            catch (SecurityException SecEx)
            {
                // As in CheckRegKeyExists, a SecurityException is reported as present, so an
                // unreadable key makes the method return true.
                regKeyRegValueExists = true;
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: The user does not have the permissions required to access the registry key in the specified mode. {2}", regKey, regValue, SecEx.Message);
            }
            catch (ArgumentNullException argEx)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: Null reference. {0}", argEx.Message);
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: Name is longer than the maximum length allowed (255 characters). {2}", regKey, regValue, argEx.Message);
            }
            catch (ObjectDisposedException objEx)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: The RegistryKey is closed (closed keys cannot be accessed). {2}", regKey, regValue, objEx.Message);
            }
            catch (Exception Ex)
            {
                Log.TraceErr("CheckRegKeyRegValueExists: RegKey {0}, RegValue {1}: Unknown Exception. Error opening reg key. {2}", regKey, regValue, Ex.ToString());
                throw;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
            return regKeyRegValueExists;
        }

        /// <summary>
        /// Deletes a key under HKEY_LOCAL_MACHINE with its whole subtree. It logs failures instead
        /// of throwing them.
        /// </summary>
        public static void RemoveRegistryKey(string key)
        {
            try
            {
                // DeleteSubKeyTree(string) raises ArgumentException when the key does not exist,
                // so a missing key ends in the ArgumentException catch and is only logged.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key);
                Log.TraceMsg("SubKeyTree {0} deleted.", key);
            }
            catch (SecurityException SecEx)
            {
                Log.TraceErr("RemoveRegistryKey: RegKey {0}: The user does not have the permissions required to access the registry key in the specified mode. {1}", key, SecEx.Message);
            }
            catch (ArgumentNullException argEx)
            {
                Log.TraceErr("RemoveRegistryKey: Null reference. {0}", argEx.Message);
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("RemoveRegistryKey: RegKey {0}: Name is longer than the maximum length allowed (255 characters). {1}", key, argEx.Message);
            }
            catch (ObjectDisposedException objEx)
            {
                Log.TraceErr("RemoveRegistryKey: RegKey {0}: The RegistryKey is closed (closed keys cannot be accessed). {1}", key, objEx.Message);
            }
            catch (Exception Ex)
            {
                // Unlike the check methods, this general catch does not rethrow.
                Log.TraceErr("RemoveRegistryKey: RegKey {0}: Unknown Exception. Error opening reg key. {1}", key, Ex.ToString());
            }
        }

        /// <summary>
        /// For each direct child of key that holds a value called name, deletes that value. If the
        /// child then has no values left, deletes the child with its whole subtree.
        /// </summary>
        public static void RemoveRegistryChildKeys(string key, string name)
        {
            try
            {
                // The parent is opened read-only, since only its children are written. A missing
                // parent makes the method do nothing.
                using (RegistryKey parentKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key))
                {
                    if (parentKey != null)
                    {
                        // GetSubKeyNames returns an array built before the loop starts, so
                        // deleting a child inside the loop does not change the names being
                        // iterated.
                        foreach (string childKeyName in parentKey.GetSubKeyNames())
                        {
                            // Each child is opened writable so DeleteValue can run. The using
                            // block closes the handle even after the child's subtree has been
                            // deleted.
                            using (RegistryKey childKey = parentKey.OpenSubKey(childKeyName, true))
                            {
                                if (childKey != null)
                                {
                                    // DeleteValue(name) throws ArgumentException when the value is
                                    // missing, so its presence is checked first.
                                    if (childKey.GetValue(name) != null)
                                    {
                                        childKey.DeleteValue(name);
                                        // Only values are counted. A child left with no values but
                                        // with subkeys of its own is still deleted, together with
                                        // those subkeys.
                                        if (childKey.GetValueNames().Length == 0)
                                        {
                                            // childKey.Name holds the full path, such as
                                            // HKEY_LOCAL_MACHINE\SOFTWARE\A\B. Stripping the hive
                                            // prefix gives SOFTWARE\A\B, the form DeleteSubKeyTree
                                            // expects relative to LocalMachine.
                                            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(childKey.Name.Replace("HKEY_LOCAL_MACHINE\\", ""));
                                            Log.TraceMsg("SubKeyTree {0} deleted.", childKey.Name);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (ArgumentNullException argEx)
            {
                // Any failure inside the loop lands in one of these catches and ends the whole
                // pass, so later children are not processed.
                Log.TraceErr("RemoveRegistryChildKeys failed {0}:  null reference. {1}", key, argEx.Message);
            }
            catch (ArgumentException argEx)
            {
                Log.TraceErr("RemoveRegistryChildKeys failed {0}: KeyName {1} : name is longer than the maximum length allowed (255 characters). {2}", key, name, argEx.Message);
            }
            catch (SecurityException SecEx)
            {
                Log.TraceErr("RemoveRegistryChildKeys failed {0}: KeyName {1} : The user does not have the permissions required to read from the registry key. {2}", key, name, SecEx.Message);
            }
            catch (ObjectDisposedException ObjEx)
            {
                Log.TraceErr("RemoveRegistryChildKeys failed {0}: KeyName {1} : The RegistryKey that contains the specified value is closed (closed keys cannot be accessed). {2}", key, name, ObjEx.Message);
            }
            catch (IOException IOEx)
            {
                Log.TraceErr("RemoveRegistryChildKeys failed {0}: KeyName {1} : The RegistryKey that contains the specified value has been marked for deletion. {2}", key, name, IOEx.Message);
            }
            catch (UnauthorizedAccessException UAEx)
            {
                Log.TraceErr("RemoveRegistryChildKeys failed {0}: KeyName {1} : The user does not have the necessary registry rights. {2}", key, name, UAEx.Message);
            }
            catch (Exception ex)
            {
                Log.TraceErr("RemoveRegistryChildKeys failed {0}: KeyName {1} : Unknown Exception {2}", key, name, ex.Message);
            }
        }
    }
}
