using SetupLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Child runs share the temp folder, its lock and the log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests {
    /// <summary>
    /// Folders, registry and child runs for the tests. Mono fixes one registry folder per process
    /// at its first use, so this process seeds its own store and hands each child a fresh copy.
    /// </summary>
    static class Sandbox {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "Installer.Tests", Guid.NewGuid().ToString("N"));
        static readonly string RegistryPath = Path.Combine(Root, "registry");

        static Sandbox() {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
        }

        internal static string NewFolder() {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Sets the values in this process's registry, which stay until Clear.
        /// </summary>
        internal static void Seed(params (string Key, string Name, string Value)[] values) {
            foreach (var value in values)
                Assert.True(Registry.Set(value.Key, value.Name, value.Value));
        }

        internal static void Clear(params string[] keys) {
            foreach (string key in keys)
                Registry.Delete(key, true, true);
        }

        /// <summary>
        /// A fresh registry folder holding only the given values, for a child run.
        /// </summary>
        internal static string RegistryWith(params (string Key, string Name, string Value)[] values) {
            Seed(values);
            string folder = NewFolder();
            foreach (string file in Directory.GetFiles(RegistryPath, "*", SearchOption.AllDirectories)) {
                string target = folder + file.Substring(RegistryPath.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Clear(values.Select(value => value.Key).Distinct().ToArray());
            return folder;
        }

        internal static string SourceRoot {
            get {
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "src", "Installer", "Source")))
                    folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                return folder;
            }
        }

        internal static string MakeExecutable(string path, string script) {
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
            return path;
        }

        /// <summary>
        /// Runs the built Installer.exe under Mono as the program starts itself, and returns its
        /// exit code and its own log lines, which carry its pid.
        /// </summary>
        internal static (int ExitCode, string[] Log) RunInstaller(string registryFolder, string arguments) {
            var startInfo = new ProcessStartInfo("mono", $"\"{typeof(Parameters).Assembly.Location}\" {arguments}") { UseShellExecute = false };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryFolder;
            using (Process process = Process.Start(startInfo)) {
                process.WaitForExit();
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BRIVERIA", Parameters.AppName, "Log", "Installer");
                var log = Directory.GetFiles(logFolder, "*.log").SelectMany(File.ReadAllLines).Where(line => line.Contains($"][{process.Id}][")).ToList();
                // An earlier process may have had the same pid: its run ends before this one starts.
                return (process.ExitCode, log.Skip(log.FindLastIndex(line => line.Contains("Installer Start"))).ToArray());
            }
        }

        /// <summary>
        /// The script names the run handed to Invoke.Object, in order.
        /// </summary>
        internal static string[] Invoked(string[] log) {
            return log.Where(line => line.Contains("Invoke Object: ")).Select(line => Path.GetFileName(line.Substring(line.IndexOf("Invoke Object: ") + 15).Replace('\\', '/'))).ToArray();
        }
    }
}
