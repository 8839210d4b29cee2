/*
 * File and folder helpers that log and swallow exceptions, reporting failure as false or an empty
 * string. GetExePath locates the running executable, which Main uses to relaunch itself.
 * CreateFolder and DeleteFolder bracket the installer's temp folder. BackupFiles mirrors one
 * folder tree onto another, and RollbackFiles runs it in the other direction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SetupLibrary {
    class FileSystem {
        internal static string GetExeName() {
            // MainModule is the file the process was started from.
            return Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
        }

        internal static string GetExePureName() {
            return Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// A null exeName gives this executable's own file name in the assembly's folder; any other
        /// name is combined with that folder as given. On failure the result is an empty string.
        /// </summary>
        internal static string GetExePath(string exeName) {
            try {
                string exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    return exeName == null ? Path.Combine(exeFolder, GetExeName()) : Path.Combine(exeFolder, exeName);
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Get Executable Path Exception, Reason:\n{0}", e.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// With overwrite false, an existing destination makes the copy fail and report false.
        /// </summary>
        internal static bool CopyFile(string source, string dest, bool overwrite) {
            try {
                File.Copy(source, dest, overwrite);
                return true;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Copy File Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        internal static bool ExistFolder(string folder) {
            try {
                return Directory.Exists(folder);
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Check Folder Existence Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        internal static bool CreateFolder(string folder, bool deleteExist) {
            try {
                // With deleteExist false, an existing folder and its contents are kept;
                // CreateDirectory does nothing for a folder that already exists.
                if (Directory.Exists(folder) & deleteExist) {
                    Directory.Delete(folder, true);
                }
                Directory.CreateDirectory(folder);
                return true;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Create Folder Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        internal static bool DeleteFolder(string folder) {
            try {
                // Deletes recursively; a missing folder or a file in use makes it report false.
                Directory.Delete(folder, true);
                return true;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Delete Folder Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Removes the folder's contents but keeps the folder itself; it stops and reports false at
        /// the first item that cannot be deleted.
        /// </summary>
        internal static bool EmptyFolder(string folder) {
            try {
                DirectoryInfo folderInfo = new DirectoryInfo(folder);
                // Delete files
                foreach (FileInfo file in folderInfo.EnumerateFiles()) {
                    file.Delete();
                }
                // Delete directories
                foreach (DirectoryInfo dir in folderInfo.EnumerateDirectories()) {
                    dir.Delete(true);
                }
                return true;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Empty Folder Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        internal static bool BackupFiles(string sourceFolder, string targetFolder) {
            try {
                // Create all directories.
                foreach (string dirPath in Directory.GetDirectories(sourceFolder, "*", SearchOption.AllDirectories)) {
                    try {
                        Directory.CreateDirectory(dirPath.Replace(sourceFolder, targetFolder));
                    } catch (Exception e) {
                        Logger.WriteLine(Logger.Loglevel.ERROR, "Backup Directory Exception, Directory: {0} Reason:\n{1}", dirPath, e.ToString());
                    }
                }
                // Copy all the files & replace any files with the same name.
                foreach (string newPath in Directory.GetFiles(sourceFolder, "*.*", SearchOption.AllDirectories)) {
                    // Per-item failures are logged and skipped, so the method still returns true;
                    // only a failure to enumerate the source gives false.
                    try {
                        File.Copy(newPath, newPath.Replace(sourceFolder, targetFolder), true);
                    } catch (Exception e) {
                        Logger.WriteLine(Logger.Loglevel.ERROR, "Backup File Exception, File: {0}, Reason:\n{1}", newPath, e.ToString());
                    }
                }
                return true;
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Backup Files Exception, Reason:\n{0}", e.ToString());
            }
            return false;
        }

        internal static bool RollbackFiles(string sourceFolder, string targetFolder) {
            // Swaps the roles, so files in targetFolder are copied back over sourceFolder.
            return BackupFiles(targetFolder, sourceFolder);
        }

    }
}
