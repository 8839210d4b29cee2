/*
 * Calls SetupLibrary and installer members directly instead of running a process. It covers the
 * update rule against seeded versions, the choice of edition, argument parsing and its round trip
 * through Print, the copying of embedded files, and the argument lists Invoke.Object gives each
 * script. Registry seeds go through Sandbox and are cleared in finally blocks, so one test's
 * values cannot reach the next. InvokeTests replaces the real scripts with shell scripts that
 * write their arguments to a file beside themselves.
 */
using SetupLibrary;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Installer.Tests {
    public class InstallerRuleTests {
        static readonly string UninstallKey = Parameters.ProgramUninstallSubKey;

        /// <summary>
        /// Seeds the uninstall key with the given version, or leaves it empty for null, and then
        /// asks Installer.IsUpdatable. It clears the key both before and after, so the result does
        /// not depend on the order the tests run in.
        /// </summary>
        static bool IsUpdatableFrom(string installedVersion, string bound = null) {
            Sandbox.Clear(UninstallKey);
            if (installedVersion != null)
                Sandbox.Seed((UninstallKey, Parameters.DisplayVersionSubKey, installedVersion));
            try {
                // A null bound means the installed version is compared against the build version.
                return Installer.IsUpdatable(new Registry.Version("ProgramUninstallSubKey", UninstallKey), Parameters.DisplayVersionSubKey, Parameters.VersionFieldCount, bound);
            } finally {
                Sandbox.Clear(UninstallKey);
            }
        }

        [Fact]
        public void IsUpdatableOnlyBelowTheBuildVersionOrTheGivenBound() {
            // 0.9.9 counts as older and 1.0.0 does not, so the build version lies above 0.9.9 and
            // no higher than 1.0.0.
            Assert.True(IsUpdatableFrom("0.9.9"));
            Assert.False(IsUpdatableFrom("1.0.0"));
            // A missing value and one that does not parse as a version both give false rather than
            // throwing.
            Assert.False(IsUpdatableFrom(null));
            Assert.False(IsUpdatableFrom("not a version"));
            // No recorded version is below the legacy bound.
            Assert.False(IsUpdatableFrom("0.9.9", Parameters.LegacyEditionVersion));
        }

        [Fact]
        public void UltimateBuildInstallsLiteOnlyWhenAsked() {
            // Of these inputs only lite selects the Lite edition; ultimate or no name keeps
            // Ultimate.
            Assert.True(Installer.InstallLiteEdition("lite"));
            Assert.False(Installer.InstallLiteEdition("ultimate"));
            Assert.False(Installer.InstallLiteEdition(null));
        }
    }

    public class EditionHelperTests {
        [Fact]
        public void GetEditionChecksUltimateFirstAndTakesUnknownNamesAsLite() {
            // TX Mascot is taken as Ultimate, while a name matching neither edition falls back to
            // Lite.
            Assert.Equal(EditionHelper.Edition.Ultimate, EditionHelper.GetEdition("TX Mascot"));
            Assert.Equal(EditionHelper.Edition.Lite, EditionHelper.GetEdition("Another Program"));
        }
    }

    public class ArgumentsTests {
        [Fact]
        public void ParseSplitsAtTheFirstEqualsAndReadsBackTheRelaunchForm() {
            // Splitting stops at the first equals sign, so the edition value keeps its own equals
            // sign.
            Assert.True(Arguments.Parse(new[] { "job=install", "edition=a=b" }));
            Assert.Equal("a=b", Arguments.Get("edition"));
            // With these separators Print rebuilds a command line of the parsed pairs in input
            // order, and that line parses back to the same values.
            string relaunch = Arguments.Print("", "", " ", "=");
            Assert.Equal("job=install edition=a=b", relaunch);
            Assert.True(Arguments.Parse(relaunch.Split(' ')));
            Assert.Equal("install", Arguments.Get("job"));
            // A key that was never given reads as null.
            Assert.Null(Arguments.Get("launch"));
            // A repeated key makes the whole parse fail.
            Assert.False(Arguments.Parse(new[] { "job=install", "job=update" }));
        }
    }

    public class ParametersTests {
        [Fact]
        public void ProductCodeReversesTheGroupsOfPackageId() {
            // PackageId {3CBE43CB-C5F5-4F58-90A3-9504AED3EAA1}, by the rule in ProductCode's comment.
            Assert.Equal("BC34EBC35F5C85F4093A5940EA3DAE1A", Parameters.ProductCode);
        }
    }

    public class ResourcesTests {
        [Fact]
        public void CopyAllWritesEveryEmbeddedFileByteForByteAndFailsOnAMissingOne() {
            string folder = Sandbox.NewFolder();
            // Copying the real list succeeds, while the last assert shows that one name missing
            // from the embedded resources makes CopyAll return false.
            Assert.True(Resources.CopyAll(folder, Parameters.EmbeddedPrefix, Parameters.EmbeddedFiles));
            foreach (InvokeObject file in Parameters.EmbeddedFiles) {
                // The main MSI is embedded from the stubs folder and every other file from the
                // installer's Source folder, so each copy is compared with its own source.
                string source = file.ObjectType == InvokeType.MainMsi
                    ? Path.Combine(Sandbox.SourceRoot, "stubs", file.ObjectName)
                    : Path.Combine(Sandbox.SourceRoot, "src", "Installer", "Source", file.ObjectName);
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(folder, file.ObjectName)));
            }
            Assert.False(Resources.CopyAll(folder, Parameters.EmbeddedPrefix, new List<InvokeObject> { new InvokeObject("missing.bat", InvokeType.SilentInstall) }));
        }
    }

    /// <summary>
    /// Stand-in scripts under the embedded names record the arguments Invoke.Object hands them.
    /// </summary>
    public class InvokeTests {
        /// <summary>
        /// The shell prints each argument on its own line into a file named after the script plus
        /// .args, so the order and count of arguments can be compared line by line.
        /// </summary>
        const string Record = "printf '%s\\n' \"$@\" > \"$0.args\"";

        [Fact]
        public void InstallScriptGetsItsArgumentsAndAnUnsignedSetupIsNotStarted() {
            string folder = Sandbox.NewFolder();
            string installed = Sandbox.NewFolder();
            // A fake Setup.exe in the recorded install folder would leave a .started marker if it
            // ran; it is unsigned, so the marker must stay absent.
            string setup = Sandbox.MakeExecutable(Path.Combine(installed, "Setup.exe"), "touch \"$0.started\"");
            Sandbox.MakeExecutable(Path.Combine(folder, "silentinstall.bat"), Record);
            Sandbox.Seed((Parameters.ProgramRegSubKey, "InstalledDir", installed));
            try {
                Assert.False(Invoke.Object(folder, InvokeType.SilentInstall, Parameters.EmbeddedFiles, true, true, true, "/opt/target"));
            } finally {
                Sandbox.Clear(Parameters.ProgramRegSubKey);
            }
            // The three flags and the target path become the app name, /launch, the lite edition
            // and the target, in that order.
            Assert.Equal(new[] { Parameters.AppName, "/launch", "lite", "/opt/target" }, File.ReadAllLines(Path.Combine(folder, "silentinstall.bat.args")));
            Assert.False(CertificatesHelper.IsSignLegal(setup, CertificatesHelper.CN_BRIVERIA_List));
            Assert.False(File.Exists(setup + ".started"));
        }

        [Fact]
        public void UninstallScriptGetsAppNameAndPackageId() {
            string folder = Sandbox.NewFolder();
            Sandbox.MakeExecutable(Path.Combine(folder, "silentuninstall.bat"), Record);
            // With no optional flags the uninstall script gets only the app name and the package
            // id.
            Assert.True(Invoke.Object(folder, InvokeType.SilentUninstall, Parameters.EmbeddedFiles));
            Assert.Equal(new[] { Parameters.AppName, Parameters.PackageId }, File.ReadAllLines(Path.Combine(folder, "silentuninstall.bat.args")));
        }
    }
}
