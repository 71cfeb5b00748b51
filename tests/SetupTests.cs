using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// Every test keeps its files in a temporary LocalApplicationData, never the user's own. Under Mono
// that folder is XDG_DATA_HOME, which Setup reads once into its static Root and Data, so it is set
// before any test touches Setup. The tests share those folders, so they stay in one class and run
// one at a time, and each test's files are removed after it.
public sealed class SetupTests : IDisposable {
    private static readonly string Local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DesktopSeasons-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    private static readonly string StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Desktop Seasons");

    static SetupTests() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
    }

    // The check is a method of its own: Mono fixes Setup's paths as soon as it compiles a method
    // that reads them, which for this constructor is before the static constructor has run.
    public SetupTests() {
        InTemporaryFolder();
    }

    private static void InTemporaryFolder() {
        if (!Setup.Root.StartsWith(Local) || !Setup.Data.StartsWith(Local)) throw new InvalidOperationException("LocalApplicationData is not the tests' temporary folder.");
    }

    public void Dispose() {
        foreach (string folder in new[] {Local, StartMenu}) {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void VerifyUnpacksThePayloadChecksEveryHashAndWritesPass() {
        string exe = typeof(Setup).Assembly.Location;
        string report = Path.Combine(Path.GetDirectoryName(exe), "installer-verification.txt");
        File.Delete(report);
        using (Process verify = Process.Start(new ProcessStartInfo(exe, "/verify") {UseShellExecute = false})) {
            Assert.True(verify.WaitForExit(120000));
            Assert.Equal(0, verify.ExitCode);
        }
        Assert.StartsWith("PASS", File.ReadAllText(report));
    }

    [Fact]
    public void InstallUnpacksTheAppKeepsTheOptionsAndMovesAnEarlierInstallAside() {
        Directory.CreateDirectory(Setup.Data);
        File.WriteAllText(Path.Combine(Setup.Data, "options.json"), "{\"Mode\":2,\"Intensity\":0}");
        List<string> progress = new List<string>();
        // Mono has no COM activation, so the shortcut step (Windows' WScript.Shell) throws
        // NotImplementedException here. Everything checked below happens before it.
        Assert.Throws<NotImplementedException>(() => Setup.Install(false, false, progress.Add));
        Assert.True(File.Exists(Setup.AppPath));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(Setup.AppPath), "Assets", "Snowplow.png")));
        Assert.Equal(new Dictionary<string, object>() { {"Mode", 2}, {"Intensity", 0}, {"GrassOnIcons", false} }, Setup.Preferences());
        Assert.True(File.Exists(Path.Combine(Setup.Root, "Uninstall.ps1")));
        Assert.Equal(new[] {"Unpacking and verifying Desktop Seasons…", "Closing the previous Desktop Seasons version…", "Adding Windows shortcuts…"}, progress);

        Assert.Throws<NotImplementedException>(() => Setup.Install(false, false, progress.Add));
        Assert.Single(Directory.GetDirectories(Setup.Root, "app-" + Setup.Version + ".backup-*"));
        Assert.True(File.Exists(Setup.AppPath));
    }

    [Fact]
    public void InstallAsksARunningAppToQuitAndStopsBeforeMovingAnythingWhenItStays() {
        // A process named DesktopSeasons that ignores the quit request: a copy of sleep.
        string stubborn = Path.Combine(Directory.CreateDirectory(Path.Combine(Local, "running")).FullName, "DesktopSeasons");
        File.Copy("/bin/sleep", stubborn, true);
        using (Process app = Process.Start(stubborn, "60")) {
            try {
                IOException error = Assert.Throws<IOException>(() => Setup.Install(false, false, text => { }));
                Assert.Equal("Please quit Desktop Seasons and click Install again.", error.Message);
                Assert.Equal("quit", File.ReadAllText(Path.Combine(Setup.Data, "command")));
                Assert.Empty(Directory.GetFileSystemEntries(Setup.Root));
            } finally {
                app.Kill();
            }
        }
    }

    [Fact]
    public void PreferencesAreTheDefaultsWhenOptionsAreMissingOrBroken() {
        Dictionary<string, object> defaults = new Dictionary<string, object>() { {"Mode", 0}, {"Intensity", 1}, {"GrassOnIcons", true} };
        Assert.Equal(defaults, Setup.Preferences());
        Directory.CreateDirectory(Setup.Data);
        File.WriteAllText(Path.Combine(Setup.Data, "options.json"), "{\"Mode\":2,\"Int");
        Assert.Equal(defaults, Setup.Preferences());
    }
}
