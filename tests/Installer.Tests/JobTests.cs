/*
 * Drives the built installer through Sandbox: each test gives it an argument string and a sandbox
 * registry folder, then checks the exit code, the log lines, which embedded script it invoked and
 * what it wrote to the registry. The registry seeds decide the auto-detected job: nothing
 * installed, an older version, or the current Ultimate install each lead to a different script.
 * Most tests also require that the shared temp folder is gone after the run.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Installer.Tests {
    /// <summary>
    /// Each job run as a child process. Outside Windows the chosen batch script cannot start, so a
    /// job is seen by the script it hands to Invoke.Object and by what it records.
    /// </summary>
    public class JobTests {
        /// <summary>
        /// Read once, so the registry seeds below name the same subkeys the installer reads.
        /// </summary>
        static readonly string UninstallKey = Parameters.ProgramUninstallSubKey;
        static readonly string InstallerKey = Parameters.ProgramInstallerSubKey;

        [Fact]
        public void BadArgumentsExitWithMinusTwoBeforeExtraction() {
            // A key with no value and a repeated key must both be rejected by argument parsing.
            foreach (string arguments in new[] { "job", "job=install job=update" }) {
                var run = Sandbox.RunInstaller(Sandbox.NewFolder(), arguments);
                // The installer exits with -2, but a process exit status keeps only the low eight
                // bits, so it shows up here as 254.
                Assert.Equal(254, run.ExitCode);
                Assert.Contains(run.Log, line => line.Contains("Parse Arguments Fail"));
                // Rejection comes before any embedded file is copied or any script is invoked,
                // which is why no temp folder is left behind.
                Assert.DoesNotContain(run.Log, line => line.Contains("Copy Embedded File") || line.Contains("Invoke Object"));
                Assert.False(Directory.Exists(Parameters.ProgramTempDir));
            }
        }

        [Fact]
        public void InstallRunsSilentInstallAndRecordsPreInstall() {
            string registry = Sandbox.NewFolder();
            // Only the preinstall value is checked afterwards; the other arguments just have to
            // parse.
            var run = Sandbox.RunInstaller(registry, "job=install launch=true edition=lite preinstall=true");
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "silentinstall.bat" }, Sandbox.Invoked(run.Log));
            // Single fails the test unless exactly one values file was written anywhere under the
            // sandbox registry.
            string values = File.ReadAllText(Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories).Single());
            Assert.Contains($"name=\"{Parameters.PreInstallSubKey}\"", values);
            Assert.Contains($">{Parameters.PreInstallTrue}<", values);
            Assert.False(Directory.Exists(Parameters.ProgramTempDir));
        }

        [Fact]
        public void UninstallRunsSilentUninstall() {
            var run = Sandbox.RunInstaller(Sandbox.NewFolder(), "job=uninstall");
            Assert.Equal(new[] { "silentuninstall.bat" }, Sandbox.Invoked(run.Log));
            // With no Debug value in the registry no debug lines are logged;
            // LoggerWritesDebugLinesOnlyWithDebugOn covers the opposite case.
            Assert.DoesNotContain(run.Log, line => line.Contains("[DEBUG]"));
        }

        [Fact]
        public void ARunThatCannotTakeTheLockLeavesTheHoldersFilesInPlace() {
            // This file is written under the name the uninstall job extracts, so any extraction
            // during the blocked run would replace its content.
            string extracted = Path.Combine(Parameters.ProgramTempDir, "silentuninstall.bat");
            Directory.CreateDirectory(Parameters.ProgramTempDir);
            try {
                // Mono keeps FileShare.None within one process, so the second run is this process's.
                using (new FileStream(Path.Combine(Parameters.ProgramTempDir, ".lock"), FileMode.Create, FileAccess.Write, FileShare.None)) {
                    File.WriteAllText(extracted, "running");
                    // The second run still exits 0 while the lock is held.
                    Assert.Equal(0, AppDomain.CreateDomain("second").ExecuteAssembly(typeof(Parameters).Assembly.Location, new[] { "job=uninstall" }));
                }
                // The lock handle is closed by now, and the file still holds what the holder
                // wrote.
                Assert.Equal("running", File.ReadAllText(extracted));
            } finally {
                // The temp folder is removed even when an assert fails, because other tests assert
                // that it does not exist.
                if (Directory.Exists(Parameters.ProgramTempDir))
                    Directory.Delete(Parameters.ProgramTempDir, true);
            }
        }

        [Fact]
        public void UpdateRunsSilentReinstallFirstAndStopsWhenItFails() {
            var run = Sandbox.RunInstaller(Sandbox.NewFolder(), "job=update");
            // The reinstall script cannot start here, so it must be the only script invoked;
            // update does not go on to another step.
            Assert.Equal(new[] { "silentreinstall.bat" }, Sandbox.Invoked(run.Log));
        }

        [Fact]
        public void AutoDetectWithNothingInstalledRunsInteractiveInstall() {
            var run = Sandbox.RunInstaller(Sandbox.NewFolder(), "");
            // An empty argument string gives no job, so the job is chosen from the registry, which
            // is empty here.
            Assert.Equal(new[] { "interactiveinstall.bat" }, Sandbox.Invoked(run.Log));
        }

        [Fact]
        public void AutoDetectUpgradesAnOlderInstall() {
            // Both keys report 0.9.0, which is below the build version, so the install counts as
            // updatable and the silent reinstall is chosen.
            string registry = Sandbox.RegistryWith((InstallerKey, Parameters.DisplayVersionSubKey, "0.9.0"), (UninstallKey, Parameters.DisplayVersionSubKey, "0.9.0"));
            var run = Sandbox.RunInstaller(registry, "");
            Assert.Contains(run.Log, line => line.Contains("isInstalled: True, isUpdatable: True"));
            Assert.Equal(new[] { "silentreinstall.bat" }, Sandbox.Invoked(run.Log));
        }

        [Fact]
        public void AutoDetectWithCurrentUltimateCopiesLocalPackageThenRunsInteractiveInstall() {
            string localPackage = Path.Combine(Sandbox.NewFolder(), "installed.msi");
            File.WriteAllText(localPackage, "installed package");
            // Version 1.0.0 is not updatable and the name maps to the Ultimate edition, so the
            // local package is copied before the interactive install.
            string registry = Sandbox.RegistryWith((InstallerKey, Parameters.LocalPackageSubKey, localPackage), (UninstallKey, Parameters.DisplayVersionSubKey, "1.0.0"), (UninstallKey, "DisplayName", "TX Mascot"));
            var run = Sandbox.RunInstaller(registry, "");
            Assert.Contains(run.Log, line => line.Contains("isUpdatable: False, isLegacyEdition: False, isLiteEdition: False"));
            Assert.Contains(run.Log, line => line.Contains($"Copy Local Package, Path, {localPackage}, Result: True"));
            Assert.Equal(new[] { "interactiveinstall.bat" }, Sandbox.Invoked(run.Log));
        }

        [Fact]
        public void LoggerWritesDebugLinesOnlyWithDebugOn() {
            // Debug set to On under the program's key turns on [DEBUG] lines, such as the one
            // logged while the embedded files are copied.
            string registry = Sandbox.RegistryWith((Parameters.ProgramRegSubKey, "Debug", "On"));
            var run = Sandbox.RunInstaller(registry, "job=uninstall");
            Assert.Contains(run.Log, line => line.Contains("[DEBUG] Copy Embedded File"));
        }
    }
}
