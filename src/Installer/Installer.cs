/*
 * Entry point of a self-elevating installer. Main parses key=value arguments. If the process lacks
 * administrator rights, it relaunches itself elevated with the same arguments and returns that
 * child's outcome. With rights, Install unpacks the embedded MSI and batch scripts into a per-app
 * temp folder guarded by a lock file. It then picks a script by the "job" argument or, without
 * one, by registry checks of the installed product's presence, version and edition. Each script
 * run goes through Invoke.Object, and the temp folder is removed afterwards. The exit code is 1
 * for success, 0 for failure and -2 for unparseable arguments.
 */
using SetupLibrary;
using System;
using System.IO;

namespace Installer {
    class Installer {
        static int Main(string[] args) {
            // Every path below overwrites this value, so Main ends with 1 (success), 0 (failure)
            // or -2 (arguments not parsed).
            int ret = -1;
            // Assigned before any other Registry member is used, including the DebugEnable read in
            // the log line below.
            SetupLibrary.Registry.ProgramRegSubKey = Parameters.ProgramRegSubKey;

            Logger.Open(true, Parameters.AppName, "Installer");
            Logger.WriteLine(Logger.Loglevel.INFO, "----------------------------Installer Start: {0}----------------------------", Parameters.AppName);
            Logger.WriteLine(Logger.Loglevel.INFO, "Enable Debug Mode: {0}, Edition: {1}", Registry.DebugEnable, Params.Edition);
            // Parse arguments.
            if (!Arguments.Parse(args)) {
                // Cannot parse arguments.
                Logger.WriteLine(Logger.Loglevel.INFO, "Parse Arguments Fail");
                // An argument without "=" or a repeated key ends here, and neither an install nor
                // an elevation is attempted.
                ret = -2;
            } else {
                // When already elevated, Install runs here and its bool becomes 1 or 0. Otherwise
                // this same executable is relaunched elevated with the arguments rebuilt as
                // space-separated key=value pairs. The child's exit code 1 then becomes 1 here,
                // and anything else becomes 0.
                Logger.WriteLine(Logger.Loglevel.INFO, "Parsed Arguments: {0}", Arguments.Print());
                // Check administrator.
                if (Admin.IsAdmin()) {
                    // Install program.
                    ret = Convert.ToInt32(Install(Arguments.Get("job"), Arguments.Get("launch"), Arguments.Get("edition"), Arguments.Get("preinstall")));
                    Logger.WriteLine(Logger.Loglevel.INFO, "Install Result: {0}", ret);
                } else {
                    // Execute as administrator.
                    ret = Convert.ToInt32(Admin.ExecuteAs(FileSystem.GetExePath(null), Arguments.Print("", "", " ", "=")));
                }
            }
            Logger.WriteLine(Logger.Loglevel.INFO, "----------------------------Installer End: {0}----------------------------", Parameters.AppName);
            Logger.Close();
            return ret;
        }

        /// <summary>
        /// Any early return or exception still reaches finally, which closes the lock and deletes
        /// the temp folder when this run holds the lock; a run that could not take it leaves the
        /// folder to the one that holds it. A null job (no "job=" argument) selects the
        /// auto-detect branch.
        /// </summary>
        static bool Install(string job, string launch, string edition, string preinstall) {
            // Stays false unless a job branch assigns it; the catch path returns it unchanged.
            bool result = false;
            FileStream lockFile = null;
            try {
                // Prepare
                if (!FileSystem.CreateFolder(Parameters.ProgramTempDir, false))
                    return false;
                // A second concurrent run fails here because the open handle denies all sharing,
                // and it returns without touching the folder's files.
                lockFile = GenerateLockFile();
                if (lockFile == null)
                    return false;
                // Copy Embedded Source
                if (!Resources.CopyAll(Parameters.ProgramTempDir, Parameters.EmbeddedPrefix, Parameters.EmbeddedFiles))
                    return false;
                // Invoke Object
                switch (job) {
                    case "install":
                        // launch and preinstall count only when exactly "true" (case-sensitive); a
                        // missing argument is null, which compares unequal. The shortcut is always
                        // hidden in this branch, and the edition comes from InstallLiteEdition.
                        result = Invoke.Object(Parameters.ProgramTempDir, InvokeType.SilentInstall, Parameters.EmbeddedFiles, string.Compare(launch, "true") == 0, InstallLiteEdition(edition), true);
                        // The PreInstall marker is written whether or not the install succeeded.
                        if (string.Compare(preinstall, "true") == 0) {
                            Registry.Set(Parameters.ProgramRegSubKey, Parameters.PreInstallSubKey, Parameters.PreInstallTrue);
                        }
                        break;
                    case "uninstall":
                        // The uninstall script receives only the app name and package id (see
                        // Invoke.Object).
                        result = Invoke.Object(Parameters.ProgramTempDir, InvokeType.SilentUninstall, Parameters.EmbeddedFiles);
                        break;
                    case "update":
                        // Reinstall & Upgrade
                        string updateFolder = Parameters.ProcessFolder;
                        // The install folder is read from the registry before the reinstall script
                        // runs. && skips the install when the reinstall fails. The follow-up
                        // install always launches the program, with the lite flag off and the
                        // shortcut shown.
                        result = Invoke.Object(Parameters.ProgramTempDir, InvokeType.SilentReinstall, Parameters.EmbeddedFiles)
                              && Invoke.Object(Parameters.ProgramTempDir, InvokeType.SilentInstall, Parameters.EmbeddedFiles, true, false, false, updateFolder);
                        break;
                    default:
                        // Installed means the product's InstallProperties key exists. isUpdatable
                        // compares the uninstall entry's DisplayVersion with the first three
                        // fields of this assembly's version, e.g. 1.2.0 against 1.2.3 gives true.
                        bool isInstalled = Registry.Exist(Parameters.ProgramInstallerSubKey);
                        bool isUpdatable = IsUpdatable(new Registry.Version("ProgramUninstallSubKey", Parameters.ProgramUninstallSubKey), Parameters.DisplayVersionSubKey, Parameters.VersionFieldCount);
                        // With LegacyEditionVersion as the new version, this is true only when the
                        // installed DisplayVersion compares below 0.0.0; a missing or unparseable
                        // value gives false.
                        bool isLegacyEdition = IsUpdatable(new Registry.Version("ProgramInstallerSubKey", Parameters.ProgramInstallerSubKey), Parameters.DisplayVersionSubKey, Parameters.VersionFieldCount, Parameters.LegacyEditionVersion);
                        // Skipped for a legacy install. The display name is looked up by package
                        // id, and any name not in EditionHelper's table, including none, counts as
                        // Lite.
                        bool isLiteEdition = isLegacyEdition ? false : EditionHelper.IsLiteEdition(Registry.GetDisplayName(new Guid(Parameters.PackageId)));
                        Logger.WriteLine(Logger.Loglevel.INFO, "Invoke Object, isInstalled: {0}, isUpdatable: {1}, isLegacyEdition: {2}, isLiteEdition: {3}", isInstalled, isUpdatable, isLegacyEdition, isLiteEdition);
                        if (isInstalled) {
                            // Reinstall & Upgrade
                            bool upgradeFlag = Params.Edition == EditionHelper.Edition.Ultimate && (isLegacyEdition || isLiteEdition || isUpdatable)
                                             || Params.Edition == EditionHelper.Edition.Lite   && (                         isLiteEdition && isUpdatable);
                            if (upgradeFlag) {
                                // Captured before the reinstall runs, as in the update job.
                                string programFolder = Parameters.ProcessFolder;
                                result  = Invoke.Object(Parameters.ProgramTempDir, InvokeType.SilentReinstall, Parameters.EmbeddedFiles)
                                       && Invoke.Object(Parameters.ProgramTempDir, InvokeType.SilentInstall, Parameters.EmbeddedFiles, true, false, false, programFolder);
                            } else {
                                // Without an upgrade, the package path recorded in
                                // InstallProperties (LocalPackage) is copied over the embedded
                                // MSI, since both use TempMsiPath; if the copy fails, the embedded
                                // MSI stays. The interactive install then runs with hideShortcut
                                // set, because isInstalled is true here.
                                CopyLocalPackage();
                                result = Invoke.Object(Parameters.ProgramTempDir, InvokeType.InteractiveInstall, Parameters.EmbeddedFiles, false, false, isInstalled);
                            }
                        } else {
                            // Fresh install: interactive, no launch, lite flag off, shortcut
                            // shown, default folder.
                            result = Invoke.Object(Parameters.ProgramTempDir, InvokeType.InteractiveInstall, Parameters.EmbeddedFiles);
                        }
                        break;
                }
            } catch (Exception e) {
                // Any exception, including one from Invoke.Object, is logged and Install returns
                // false.
                Logger.WriteLine(Logger.Loglevel.ERROR, "Install Exception, Reason:\n{0}", e.ToString());
            } finally {
                if (lockFile != null) {
                    // The lock file lives inside the temp folder and was opened without sharing,
                    // so it is closed before the folder is deleted.
                    lockFile.Close();
                    FileSystem.DeleteFolder(Parameters.ProgramTempDir);
                }
                lockFile?.Dispose();
            }
            return result;
        }

        /// <summary>
        /// FileMode.Create truncates a stale .lock left by an earlier run. FileShare.None makes any
        /// other open of the file fail while this handle lives, which gives one run exclusive use
        /// of the temp folder. Any failure, including that one, is logged and gives null.
        /// </summary>
        static FileStream GenerateLockFile() {
            try {
                return new FileStream(Path.Combine(Parameters.ProgramTempDir, ".lock"), FileMode.Create, FileAccess.Write, FileShare.None);
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Generate Lock File Exception, Reason:\n{0}", e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Reads the LocalPackage path from the product's InstallProperties key and copies that
        /// file to TempMsiPath, overwriting it. A missing value is raised as an exception so it is
        /// logged like other failures, and the method then returns false.
        /// </summary>
        static bool CopyLocalPackage() {
            try {
                object localPackagePath = Registry.Get(Parameters.ProgramInstallerSubKey, Parameters.LocalPackageSubKey);
                if (localPackagePath == null) {
                    throw new Exception("Get Path Fail");
                }
                bool ret = FileSystem.CopyFile((string)localPackagePath, Parameters.TempMsiPath, true);
                Logger.WriteLine(Logger.Loglevel.INFO, "Copy Local Package, Path, {0}, Result: {1}", localPackagePath, ret);
                return ret;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Copy Local Package Path Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        internal static bool IsUpdatable(Registry.Version packageRegSubKey, string versionField, int versionFieldCount, string version = null) {
            try {
                string oldVersion = (string)Registry.Get(packageRegSubKey.SubKey, versionField);
                if (oldVersion == null) {
                    return false;
                }
                Version oldVer = Version.Parse(oldVersion);
                Version newVer = version == null ? Version.Parse(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(versionFieldCount)) : Version.Parse(version);
                Logger.WriteLine(Logger.Loglevel.INFO, "Check Package Version, Reg: {0}, Old Version: {1}, New Version: {2}", packageRegSubKey.Name, oldVer.ToString(), newVer.ToString());
                return oldVer < newVer;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Check Package Version Exception, Reg: {0}, Reason:\n{1}", packageRegSubKey.Name, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// A Lite build always installs the lite edition. Otherwise only the argument "lite"
        /// selects it, and "ultimate", null or anything else gives false.
        /// </summary>
        internal static bool InstallLiteEdition(string edition) {
            if (Params.Edition == EditionHelper.Edition.Lite)
                return true;
            else {
                switch (edition) {
                    case "lite":
                        return true;
                    case "ultimate":
                        return false;
                    default:
                        return false;
                }
            }
        }
    }
}
