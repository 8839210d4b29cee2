/*
 * Fixed configuration for the installer, all derived from MainApp: display name, MSI name, package
 * id, registry key paths, temp and install folders, and the list of embedded files. Static
 * readonly fields initialize in declaration order, so a field that reads another one, such as
 * TempMsiPath reading ProgramTempDir, must stay below it. The properties, by contrast, are
 * computed on each read.
 */
using SetupLibrary;
using System;
using System.Collections.Generic;
using System.IO;

namespace Installer {
    class Parameters {
        /// <summary>
        /// Switching this one value changes every name, id and path below.
        /// </summary>
        private static readonly App MainApp = App.TxMascot;
        private enum App { TxMascot, VirtualPet }

        /// <summary>
        /// ExpandEnvironmentVariables leaves the text unchanged if the variable is not defined.
        /// </summary>
        internal static readonly string ProgramFileDir = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
        internal static readonly string ProgramDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// Read from the registry on every access, so callers that need the value from before a
        /// reinstall copy it first. The combined path is what Converter.ToString falls back to when
        /// conversion throws.
        /// </summary>
        internal static string ProcessFolder => Converter.ToString(Registry.Get(ProgramRegSubKey, "InstalledDir"), Path.Combine(ProgramFileDir, "BRIVERIA", AppName + "\\"));
        /// <summary>
        /// One folder per app under the user's temp path, ending in a separator; the lock file,
        /// scripts and MSI all go here.
        /// </summary>
        internal static readonly string ProgramTempDir = Path.Combine(Path.GetTempPath(), AppName + " Installer\\");
        internal static readonly string TempMsiPath = Path.Combine(ProgramTempDir, MsiName);

        /// <summary>
        /// The setters here and below are empty, so assignments are discarded and the values stay
        /// fixed by MainApp.
        /// </summary>
        internal static string AppName {
            get {
                switch (MainApp) {
                    case App.TxMascot:
                        return "TX Mascot";
                    case App.VirtualPet:
                        return "Virtual Pet";
                    default:
                        return string.Empty;
                }
            }
            set {}
        }
        internal static string MsiName { get => $"{AppName} Installer.msi"; set {} }
        internal static string PackageId {
            get {
                switch (MainApp) {
                    case App.TxMascot:
                        return "{3CBE43CB-C5F5-4F58-90A3-9504AED3EAA1}";
                    case App.VirtualPet:
                        return "{B9B6590E-885B-4856-B123-A6CB814ADB1B}";
                    default:
                        return string.Empty;
                }
            }
            set {}
        }
        internal static string ProductCode {
            get {
                // Builds a 32-character string by taking PackageId's character at each listed
                // index in turn, e.g. the first output character is PackageId[8]. The indexes
                // never include the braces (0 and 37) or the hyphens (9, 14, 19, 24) of a braced
                // GUID string.
                int[] procodePos = { 8, 7, 6, 5, 4, 3, 2, 1, 13, 12, 11, 10, 18, 17, 16, 15, 21, 20, 23, 22, 26, 25, 28, 27, 30, 29, 32, 31, 34, 33, 36, 35 };
                char[] procode = new char[procodePos.Length];
                for (int i = 0; i < procodePos.Length; i++)
                    procode[i] = PackageId[procodePos[i]];
                return new string(procode);
            }
            set {}
        }
        internal static readonly string ProgramRegSubKey = $"SOFTWARE\\BRIVERIA\\{AppName}";
        /// <summary>
        /// Keyed by ProductCode, so any change to PackageId or to the index table changes where the
        /// installed, LocalPackage and legacy-version checks look.
        /// </summary>
        internal static readonly string ProgramInstallerSubKey = $"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\{ProductCode}\\InstallProperties";
        /// <summary>
        /// Uses the braced PackageId as written, and supplies the DisplayVersion for the update
        /// check.
        /// </summary>
        internal static readonly string ProgramUninstallSubKey = $"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{PackageId}";
        internal static readonly string LocalPackageSubKey = "LocalPackage";
        internal static readonly string DisplayVersionSubKey = "DisplayVersion";
        internal static readonly string PreInstallSubKey = "PreInstall";
        internal static readonly string PreInstallTrue = "true";
        internal static readonly int VersionFieldCount = 3;
        /// <summary>
        /// Passed as the new version in the legacy check, so any stored version of 0.0.0 or above
        /// is not legacy.
        /// </summary>
        internal static readonly string LegacyEditionVersion = "0.0.0";
        internal static int timeOutInstall = 30000;
        internal static int timeOutUninstall = 30000;
        internal static int timeOutUpdate = 60000;
        /// <summary>
        /// Resource names are this prefix, a dot and the file name, e.g.
        /// Installer.Source.silentinstall.bat.
        /// </summary>
        internal static readonly string EmbeddedPrefix = "Installer.Source";
        /// <summary>
        /// Each role appears once, so Invoke.Object's lookup by role is unambiguous; the MSI entry
        /// is extracted to TempMsiPath.
        /// </summary>
        internal static readonly List<InvokeObject> EmbeddedFiles = new List<InvokeObject> {
            new InvokeObject(MsiName, InvokeType.MainMsi),
            new InvokeObject("interactiveinstall.bat", InvokeType.InteractiveInstall),
            new InvokeObject("silentinstall.bat", InvokeType.SilentInstall),
            new InvokeObject("silentreinstall.bat", InvokeType.SilentReinstall),
            new InvokeObject("silentuninstall.bat", InvokeType.SilentUninstall)
        };
    }
}
