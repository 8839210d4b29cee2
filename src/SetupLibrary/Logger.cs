/*
 * Writes log lines stamped with time and process id to a per-application file under the common
 * application data folder. When Registry.DebugEnable is set, the same lines also go to Trace. Open
 * must run first: it sets the on/off switch, the application name and the file prefix, then prunes
 * old files or creates the folder. Close turns writing off. Each WriteLine takes the shared
 * semaphore and hands it to a background task, which appends one line and releases it, so file
 * appends happen one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace SetupLibrary
{
    class Logger
    {
        /// <summary>
        /// Off until Open turns it on; while off, WriteLine drops every entry of every level.
        /// </summary>
        private static bool EnableLog = false;
        private static string AppName;
        private static string LogPrefix;
        /// <summary>
        /// With a count of 1 it acts as a lock that WriteLine acquires and WriteLogFile releases on
        /// a worker thread, which a thread-bound lock could not do.
        /// </summary>
        private static SemaphoreSlim SemaphoreSlim = new SemaphoreSlim(1);

        public enum Loglevel
        {
            ERROR,
            INFO,
            DEBUG
        };

        public static void Open(bool enableLog, string appName, string logPrefix)
        {
            SemaphoreSlim.Wait();
            EnableLog = enableLog;
            AppName = appName;
            LogPrefix = logPrefix;
            if (Directory.Exists(LogFolder))
            {
                // Files last written more than 90 days ago are removed on each Open; a failure is
                // reported only to Trace, which itself needs the debug flag.
                if (!DeleteDeprecatedLog(LogFolder, 90))
                    WriteTraceLog(string.Format("{0} Delete Deprecated Logs Fail", Time()));
            }
            else if (!CreateLogFolder(LogFolder, false))
                WriteTraceLog(string.Format("{0} Create Log Folder Fail", Time()));
            SemaphoreSlim.Release();
        }

        public static void Close()
        {
            SemaphoreSlim.Wait();
            EnableLog = false;
            SemaphoreSlim.Release();
        }

        internal static void WriteLine(Loglevel level, string log)
        {
            if (!EnableLog)
                return;
            // DEBUG entries also need Registry.DebugEnable; ERROR and INFO need only the switch
            // set by Open.
            if (level == Loglevel.DEBUG && !Registry.DebugEnable)
                return;
            // Gives entries such as "[time][1234][INFO] message", with the level printed by its
            // enum name.
            string str = string.Format("{0}{1}[{2}] {3}", Time(), Pid(), level, log);
            WriteTraceLog(str);
            // Taken here and released in WriteLogFile's finally, so a second call blocks until the
            // previous line has been appended; a caller waits only for the earlier write, never
            // for its own.
            SemaphoreSlim.Wait();
            System.Threading.Tasks.Task.Run(() => WriteLogFile(str));
        }

        internal static void WriteLine(Loglevel level, string log, params object[] arg)
        {
            // The format runs before the enable and level checks, so a malformed format string
            // throws to the caller even when logging is off.
            WriteLine(level, string.Format(log, arg));
        }

        private static string Time()
        {
            return string.Format("[{0}]", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
        }

        private static string Pid()
        {
            return string.Format("[{0}]", Process.GetCurrentProcess().Id);
        }

        private static void WriteTraceLog(string value, bool force = false)
        {
            // Nothing reaches Trace unless the debug flag is set or force is true; no caller here
            // passes force, and any exception from Trace listeners is swallowed.
            if (!Registry.DebugEnable && !force)
                return;
            try
            {
                Trace.WriteLine(value);
            }
            catch
            {
            }
        }

        private static string LogFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIVERIA", AppName, "Log", "Installer");
            }
        }

        private static string LogPath
        {
            get
            {
                // Admin and non-admin runs write separate files: with prefix P and assembly
                // version V the names are "P_V.log" and "P_V-u.log"; a failed role query counts as
                // non-admin.
                if (IsAdmin())
                    return Path.Combine(LogFolder, string.Format("{0}_{1}.log", LogPrefix, Assembly.GetExecutingAssembly().GetName().Version));
                return Path.Combine(LogFolder, string.Format("{0}_{1}-u.log", LogPrefix, Assembly.GetExecutingAssembly().GetName().Version));
            }
        }

        private static void WriteLogFile(string value)
        {
            try
            {
                // Creates the file when needed and appends one line; the folder must already
                // exist, and errors go only to Trace.
                File.AppendAllText(LogPath, string.Format("{0}{1}", value, Environment.NewLine));
            }
            catch (Exception ex)
            {
                WriteTraceLog(string.Format("{0} Write Log File Fail, Reason:\n{1}", Time(), ex.ToString()));
            }
            finally
            {
                SemaphoreSlim.Release();
            }
        }

        internal static bool CreateLogFolder(string folder, bool deleteExist)
        {
            try
            {
                // With deleteExist true the folder and everything in it are removed first, leaving
                // an empty folder; & evaluates both operands, and any exception is traced and
                // gives false.
                if (Directory.Exists(folder) & deleteExist)
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
                return true;
            }
            catch (Exception ex)
            {
                WriteTraceLog(string.Format("Create Folder Exception, Reason:\n{0}", ex.ToString()));
            }
            return false;
        }

        private static bool DeleteDeprecatedLog(string folder, int days)
        {
            try
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    FileInfo fileInfo = new FileInfo(file);
                    // Only files directly in the folder are checked, whatever their names; with
                    // days 90 a file last written 91 days ago is deleted, and the first failing
                    // delete ends the loop with false.
                    if (fileInfo.LastWriteTime < DateTime.Now.AddDays(-days))
                        fileInfo.Delete();
                }
                return true;
            }
            catch (Exception ex)
            {
                WriteTraceLog(string.Format("Delete Files Exception, Reason:\n{0}", ex.ToString()));
            }
            return false;
        }

        internal static bool IsAdmin()
        {
            try
            {
                // Any exception while reading the current token or its role yields false.
                using (WindowsIdentity current = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
            }
            return false;
        }
    }
}
