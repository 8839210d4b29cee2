/*
 * Wraps Windows registry reads, writes, existence checks and deletes behind static helpers. The
 * access methods catch and log exceptions and return null or false instead of throwing. Each
 * access method has a full form taking hive and view and a short form fixed to HKEY_LOCAL_MACHINE
 * in the 64-bit view. Higher-level helpers build uninstall and installer-product key paths from a
 * package GUID or product code, sweep a subkey from each HKEY_USERS hive, prune subkeys missing
 * from a keep list, and set release flags. DebugEnable reads and caches a Debug value under
 * ProgramRegSubKey, so that property must be set before the first read.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SetupLibrary
{
    /// <summary>
    /// Inside this namespace the class name hides Microsoft.Win32.Registry, so that type needs its
    /// full name here.
    /// </summary>
    class Registry
    {
        /// <summary>
        /// Immutable pair of a name and a subkey path, both fixed at construction.
        /// </summary>
        public class Version
        {
            public Version(string name, string subKey)
            {
                Name = name;
                SubKey = subKey;
            }

            public string Name { get; }
            public string SubKey { get; }
        }

        /// <summary>
        /// Key path read by DebugEnable through the short HKEY_LOCAL_MACHINE form; while it is
        /// null, debugging reports off.
        /// </summary>
        internal static string ProgramRegSubKey { get; set; }

        /// <summary>
        /// Cache for DebugEnable: null until the first read made with ProgramRegSubKey set, then
        /// never reset.
        /// </summary>
        private static bool? debug_enable;
        internal static bool DebugEnable
        {
            get
            {
                if (ProgramRegSubKey == null)
                    return false;

                // Only the first read touches the registry; later changes to the Debug value or to
                // ProgramRegSubKey are not seen.
                if (!debug_enable.HasValue)
                {
                    var debug_enable_str = Converter.ToString(Get(ProgramRegSubKey, "Debug"), "");
                    // The comparison ignores case, so "on" or "ON" enable debugging and any other
                    // text disables it.
                    debug_enable =
                        string.Compare(
                            debug_enable_str, "On", true) == 0;
                }

                return (bool)debug_enable;
            }
        }

        #region Access Method

        /// <summary>
        /// Returns the named value, or null if the subkey is missing, the value is absent, or any
        /// exception is thrown (which is logged).
        /// </summary>
        internal static object Get(
            RegistryHive registryHive,
            RegistryView registryView,
            string regSubKey,
            string key)
        {
            try
            {
                var registryBaseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
                using (var registryKey = registryBaseKey.OpenSubKey(regSubKey))
                {
                    if (registryKey != null)
                        return registryKey.GetValue(key);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Get Registry Exception, Reason:\n{0}", ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Uses the 64-bit view, so a 32-bit process still reads the native keys rather than the
        /// WOW6432Node redirection.
        /// </summary>
        internal static object Get(string regSubKey, string key)
        {
            return
                Get(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    regSubKey,
                    key);
        }

        /// <summary>
        /// Returns the names of the immediate child keys, or null on any failure.
        /// </summary>
        internal static string[] GetSubKeys(
            RegistryHive registryHive,
            RegistryView registryView,
            string regSubKey)
        {
            try
            {
                var registryBaseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
                using (var registryKey = registryBaseKey.OpenSubKey(regSubKey))
                {
                    // A missing subkey leaves registryKey null; the resulting exception is caught
                    // below, so that case is logged and yields null.
                    return registryKey.GetSubKeyNames();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Get Registry SubKeys Exception, Reason:\n{0}", ex.ToString());
            }

            return null;
        }

        internal static string[] GetSubKeys(string regSubKey)
        {
            return
                GetSubKeys(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    regSubKey);
        }

        /// <summary>
        /// Writes one value, creating the subkey path if needed; returns true only after SetValue
        /// succeeds.
        /// </summary>
        internal static bool Set(
            RegistryHive registryHive,
            RegistryView registryView,
            string regSubKey,
            string key,
            Object value)
        {
            try
            {
                var registryBaseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
                // CreateSubKey opens an existing key or creates it, and the true argument makes it
                // writable.
                using (var registryKey = registryBaseKey.CreateSubKey(regSubKey, true))
                {
                    if (registryKey != null)
                    {
                        // SetValue picks the registry value kind from the runtime type, so a
                        // string is stored as REG_SZ and an int as REG_DWORD.
                        registryKey.SetValue(key, value);
                        Logger.WriteLine(Logger.Loglevel.DEBUG,
                            "Set Registry: {0}={1}", key, value);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Set Registry Exception, Reason:\n{0}", ex.ToString());
            }

            return false;
        }

        internal static bool Set(string regSubKey, string key, Object value)
        {
            return
                Set(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    regSubKey, key, value);
        }

        /// <summary>
        /// True only if the subkey can be opened for reading; failures, including access denial,
        /// are logged and reported as false.
        /// </summary>
        internal static bool Exist(
            RegistryHive registryHive,
            RegistryView registryView,
            string regSubKey)
        {
            try
            {
                var registryBaseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
                using (var registryKey = registryBaseKey.OpenSubKey(regSubKey))
                {
                    return (registryKey != null);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Check Registry Exist Exception, Reason:\n{0}", ex.ToString());
            }

            return false;
        }

        internal static bool Exist(string regSubKey)
        {
            return
                Exist(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    regSubKey);
        }

        /// <summary>
        /// Removes a subkey. The caller gets defaultValue when the subkey is already absent, true
        /// after a deletion, and false on any exception.
        /// </summary>
        internal static bool Delete(
            RegistryHive registryHive,
            RegistryView registryView,
            string regSubKey,
            bool defaultValue, bool recursive)
        {
            try
            {
                if (!Exist(registryHive, registryView, regSubKey))
                    return defaultValue;

                var registryBaseKey = RegistryKey.OpenBaseKey(registryHive, registryView);

                // Without recursive, DeleteSubKey throws when the key still has children, so this
                // path then logs and returns false.
                if (recursive)
                    registryBaseKey.DeleteSubKeyTree(regSubKey);
                else
                    registryBaseKey.DeleteSubKey(regSubKey);

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Delete Registry Exception, Reason:\n{0}", ex.ToString());
            }

            return false;
        }

        internal static bool Delete(string regSubKey, bool defaultValue, bool recursive)
        {
            return
                Delete(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    regSubKey, defaultValue, recursive);
        }

        /// <summary>
        /// Removes one named value; an absent subkey or absent value returns defaultValue rather
        /// than counting as a failure.
        /// </summary>
        internal static bool Delete(
            RegistryHive registryHive,
            RegistryView registryView,
            string regSubKey,
            string key, bool defaultValue)
        {
            try
            {
                if (!Exist(registryHive, registryView, regSubKey))
                    return defaultValue;

                var registryBaseKey = RegistryKey.OpenBaseKey(registryHive, registryView);
                // Opened writable because DeleteValue needs write access.
                using (var registryKey = registryBaseKey.OpenSubKey(regSubKey, true))
                {
                    if (registryKey.GetValue(key) == null)
                        return defaultValue;

                    registryKey.DeleteValue(key);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Delete Registry Exception, Reason:\n{0}", ex.ToString());
            }

            return false;
        }

        internal static bool Delete(string regSubKey, string key, bool defaultValue)
        {
            return
                Delete(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64,
                    regSubKey, key, defaultValue);
        }

        #endregion

        /// <summary>
        /// Checks for a DisplayVersion value in the uninstall entry. Format "B" yields
        /// {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx} in lowercase hex, and ToUpper turns the digits
        /// a-f into A-F to build the key name.
        /// </summary>
        internal static bool IsInstalled(Guid PackageId)
        {
            return (Registry.Get(
            string.Format("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0}", PackageId.ToString("B").ToUpper()),
            "DisplayVersion") != null);
        }

        /// <summary>
        /// Runs the subkey Delete under each subkey of HKEY_USERS, joining regSubKey beneath it.
        /// Because &amp;= does not short-circuit, every hive is still tried after a failure. The
        /// result is true only if each delete returned true, or if defaultValue is true for hives
        /// that lack the key.
        /// </summary>
        internal static bool DeleteAllUserRegistry(string regSubKey, bool defaultValue, bool recursive)
        {
            bool success = true;

            var subKeys =
                RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64)
                    .GetSubKeyNames();

            foreach (string subKey in subKeys)
            {
                success &=
                    Delete(
                        RegistryHive.Users,
                        RegistryView.Registry64,
                        string.Format("{0}\\{1}", subKey, regSubKey),
                        defaultValue, recursive);
            }

            return success;
        }

        /// <summary>
        /// Deletes each immediate child of the HKEY_LOCAL_MACHINE key regSubKey whose name is not
        /// in usedSubKey, and logs every result. With usedSubKey {"A"} and children "A" and "B",
        /// only B is removed. List.Contains compares case-sensitively, so a kept name that differs
        /// only in case is still deleted.
        /// </summary>
        internal static bool DeleteUnusedRegistry(string regSubKey, bool defaultValue, bool recursive, List<string> usedSubKey)
        {
            bool success = true;
            string[] subKeys;
            // The child names are copied into an array and the key is closed before any deletion
            // starts.
            using (var registryKey =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(regSubKey))
            {
                subKeys = registryKey.GetSubKeyNames();
            }

            foreach (string subKey in subKeys)
            {
                if (!usedSubKey.Contains(subKey))
                {
                    bool ret = Delete(
                                    RegistryHive.LocalMachine,
                                    RegistryView.Registry64,
                                    string.Format("{0}\\{1}", regSubKey, subKey),
                                    defaultValue, recursive);
                    Logger.WriteLine(
                        Logger.Loglevel.INFO, "Delete Unused Registry, Key: {0}, Result: {1}",
                        subKey, ret);

                    success &= ret;
                }
            }

            return success;
        }

        /// <summary>
        /// Convert.ToString turns a missing value's null into an empty string, so callers get ""
        /// rather than null.
        /// </summary>
        internal static string GetDisplayName(Guid PackageId)
        {
            return Convert.ToString(
                Get(string.Format("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0}", PackageId.ToString("B").ToUpper()),
                "DisplayName"));
        }

        /// <summary>
        /// Reads ProductName from the product key under HKEY_CLASSES_ROOT. ProductCode is only
        /// upper-cased, so it must already be in the key-name form stored there.
        /// </summary>
        internal static string GetDisplayName(string ProductCode)
        {
            return Convert.ToString(
                Get(RegistryHive.ClassesRoot,
                    RegistryView.Registry64,
                    string.Format("Installer\\Products\\{0}", ProductCode.ToUpper()),
                    "ProductName"));
        }

        internal static bool SetDisplayName(Guid PackageId, string DisplayName)
        {
            return Registry.Set(
            string.Format("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0}",
            PackageId.ToString("B").ToUpper()), "DisplayName", DisplayName);
        }

        internal static bool SetDisplayName(string ProductCode, string DisplayName)
        {
            return Registry.Set(RegistryHive.ClassesRoot,
                    RegistryView.Registry64,
                    string.Format("Installer\\Products\\{0}", ProductCode.ToUpper()),
                    "ProductName", DisplayName);
        }

        /// <summary>
        /// Both writes must succeed; &amp;&amp; skips the product-key write when the
        /// uninstall-entry write fails.
        /// </summary>
        internal static bool SetDisplayName(Guid PackageId, string ProductCode, string DisplayName)
        {
            return SetDisplayName(PackageId, DisplayName) &&
                SetDisplayName(ProductCode, DisplayName);
        }

        /// <summary>
        /// Writes AutoUpdate and NoShow as the string "1"; both writes are attempted, and true
        /// means both succeeded.
        /// </summary>
        internal static bool UpdateRlsInfo(string regSubkey)
        {
            bool success = true;

            success &= Set(regSubkey, "AutoUpdate", "1");
            success &= Set(regSubkey, "NoShow", "1");

            return success;
        }
    }
}
