/*
 * Checks for and obtains administrator rights. IsAdmin tests the current Windows identity for the
 * Administrators role. ExecuteAs starts a program through the shell's elevation verb and waits for
 * its result. Main uses the two together to relaunch itself elevated when IsAdmin is false.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace SetupLibrary {
    class Admin {
        internal static bool IsAdmin() {
            // Under UAC a non-elevated administrator reports false here, which sends Main down the
            // relaunch path.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                Logger.WriteLine(Logger.Loglevel.INFO, "Admin Permission: {0}", isAdmin);
                return isAdmin;
            }
        }

        /// <summary>
        /// "runas" needs UseShellExecute and shows the elevation prompt; declining it throws and
        /// yields false. Blocks until the elevated process exits, and only exit code 1, the
        /// Installer's success, counts as success.
        /// </summary>
        internal static bool ExecuteAs(string fileName, string arguments) {
            bool result = false;
            try {
                Logger.WriteLine(Logger.Loglevel.INFO, "Execute As Admin: {0}", fileName);
                using (Process process = new Process()) {
                    ProcessStartInfo startInfo = new ProcessStartInfo() {
                        FileName = fileName,
                        Arguments = arguments,
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Verb = "runas"
                    };
                    process.StartInfo = startInfo;
                    process.Start();
                    process.WaitForExit();
                    result = process.ExitCode == 1;
                }
            } catch (Exception e) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Execute As Admin Fail, Reason:\n{0}", e.ToString());
            }
            return result;
        }
    }
}
