/*
 * Runs the embedded batch script that matches a requested action from the temp folder and waits
 * for it to finish. InvokeObject pairs each embedded file name with its role. Invoke.Object looks
 * up the script by role and builds its quoted arguments; for install roles, a successful script is
 * followed by the installed Setup.exe.
 */
using SetupLibrary;
using System;
using System.Collections.Generic;
using System.IO;

namespace Installer {
    public class InvokeObject {
        public string ObjectName { get; }
        public InvokeType ObjectType { get; }
        public InvokeObject(string objectName, InvokeType objectType) {
            ObjectName = objectName;
            ObjectType = objectType;
        }
    }

    class Invoke {
        public static bool Object(string targetFolder, InvokeType invokeType, List<InvokeObject> embeddedFiles, bool launchProcess = false, bool liteEdition = false, bool hideShortcut = false, string installFolder = "") {
            // Takes the first entry of that type. With none, invokeObject is null and the next
            // line throws, which Install catches as a failure.
            InvokeObject invokeObject = embeddedFiles.Find(obj => obj.ObjectType == invokeType);
            var processPath = Path.Combine(targetFolder, invokeObject.ObjectName);
            Logger.WriteLine(Logger.Loglevel.INFO, "Invoke Object: {0}", processPath);
            // Parameters for Interactive/Silent Install.
            string launch = launchProcess ? "/launch" : "";
            string edition = liteEdition ? "lite" : "";
            string hideshortcut = hideShortcut ? "true" : "false";
            // Wait for execution result.
            switch (invokeType) {
                case InvokeType.InteractiveInstall:
                case InvokeType.SilentInstall:
                    // Invoke Setup Process.
                    return Processes.RunAndWaitExit(processPath, false, $"\"{Parameters.AppName}\" \"{launch}\" \"{edition}\" \"{installFolder}\"", true, false) && Processes.RunAndWaitExit(Path.Combine(Parameters.ProcessFolder, "Setup.exe"), true, $"job=install edition={edition} hideshortcut={hideshortcut}", true, false);
                case InvokeType.SilentReinstall:
                case InvokeType.SilentUninstall:
                    // Reinstall and uninstall scripts get only the app name and the braced package
                    // id.
                    return Processes.RunAndWaitExit(processPath, false, $"\"{Parameters.AppName}\" \"{Parameters.PackageId}\"", true, false);
                // MainMsi, or any other role, is not runnable here and gives false.
                default:
                    return false;
            }
        }
    }
}
