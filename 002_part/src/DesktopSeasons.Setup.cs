/*
 * Installs Desktop Seasons for the current Windows account from a zip payload and a SHA-256
 * manifest embedded in the executable, either through a setup window or, with /verify, as a
 * headless check that writes its result to a file. Setup holds the shared paths and does the work:
 * Extract unpacks and checks the payload, and Install runs Extract, replaces the version folder,
 * writes options, shortcuts and the uninstall registry entry. SetupWindow reads the checkboxes on
 * the UI thread, runs Install on a BackgroundWorker and shows each progress message in its status
 * label.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
internal static class Setup {
    internal const string Version = "0.1.3";
    /// <summary>
    /// Per-user install folder; each release sits in an "app-&lt;Version&gt;" subfolder under it,
    /// so the current executable path depends only on Version.
    /// </summary>
    internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "DesktopSeasons");
    /// <summary>
    /// Per-user data folder for options.json and the "command" file; it is kept apart from Root, so
    /// replacing a version folder leaves settings in place.
    /// </summary>
    internal static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopSeasons");
    internal static string AppPath { get { return Path.Combine(Root, "app-" + Version, "DesktopSeasons.exe"); } }
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Returns 1 on a 32-bit OS, a second running instance, or a failed verification, and 0
    /// otherwise; the mutex stays owned until the setup window closes.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (!Environment.Is64BitOperatingSystem) {
            MessageBox.Show("Desktop Seasons needs 64-bit Windows 10 or Windows 11.", "Desktop Seasons");
            return 1;
        }
        bool created;
        using (new Mutex(true, @"Local.DesktopSeasons.Installer", out created)) {
            if (!created) {
                MessageBox.Show("Desktop Seasons Setup is already open.");
                return 1;
            }
            // Verify mode only extracts and hash-checks into a throwaway temp folder, then records
            // PASS or the exception text next to the executable and exits without showing UI.
            if (args.Contains("/verify")) {
                string staging = Path.Combine(Path.GetTempPath(), "DesktopSeasons-verify-" + Guid.NewGuid().ToString("N"));
                try {
                    Extract(staging);
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-verification.txt"), "PASS: embedded payload extracted and every SHA-256 verified.\r\nVersion " + Version);
                    return 0;
                } catch (Exception ex) {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installer-verification.txt"), ex.ToString());
                    return 1;
                } finally {
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                }
            }
            Application.Run(new SetupWindow());
        }
        return 0;
    }
    /// <summary>
    /// Any failure (missing file, unreadable JSON) yields defaults instead of an exception, so both
    /// the window and Install always get a dictionary.
    /// </summary>
    internal static Dictionary<string, object> Preferences() {
        try {
            return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Data, "options.json")));
        } catch {
            return new Dictionary<string, object>() { {"Mode", 0}, {"Intensity", 1}, {"GrassOnIcons", true} };
        }
    }
    /// <summary>
    /// Unpacks the embedded payload.zip into staging, then checks files against manifest.txt and
    /// throws InvalidDataException on the first bad path or hash mismatch.
    /// </summary>
    internal static void Extract(string staging) {
        Directory.CreateDirectory(staging);
        using (Stream zipStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive package = new ZipArchive(zipStream, ZipArchiveMode.Read)) {
            // The trailing separator makes the prefix test exact: a staging of C:\x\s accepts
            // C:\x\s\a but not C:\x\s2\a.
            string rootPrefix = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry entry in package.Entries) {
                string destination = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                // Each entry's resolved path must stay under staging; an entry such as
                // "..\evil.txt" resolves outside it and aborts the whole extraction.
                if (!destination.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid package path.");
                // Entries with an empty file name are directory records, so only the folder is
                // created.
                if (string.IsNullOrEmpty(entry.Name)) {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                using (Stream source = entry.Open(), output = File.Create(destination)) source.CopyTo(output);
            }
        }
        using (Stream manifest = Assembly.GetExecutingAssembly().GetManifestResourceStream("manifest.txt"))
        using (StreamReader reader = new StreamReader(manifest)) {
            string line;
            while ((line = reader.ReadLine()) != null) {
                // A manifest line is 64 hex digits, two separator characters, then a relative path
                // starting at index 66; anything shorter than 67 characters, such as a blank line,
                // is skipped.
                if (line.Length < 67) continue;
                string expected = line.Substring(0, 64), relative = line.Substring(66);
                using (FileStream stream = File.OpenRead(Path.Combine(staging, relative)))
                using (SHA256 sha = SHA256.Create()) {
                    // BitConverter gives "AB-CD-…", so dashes are removed to get 64 hex digits,
                    // and the comparison ignores case.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Package verification failed: " + relative);
                }
            }
        }
    }
    /// <summary>
    /// Order matters: verification happens before the running app is stopped, and the old folder is
    /// only moved aside once staging is complete, so a failure up to that point leaves the
    /// installed version untouched.
    /// </summary>
    internal static void Install(bool desktop, bool grass, Action<string> progress) {
        Directory.CreateDirectory(Root);
        // Staging is created inside Root rather than in the temp folder, because Directory.Move
        // cannot cross volumes and the move into versionFolder must be a rename.
        string staging = Path.Combine(Root, ".install-" + Guid.NewGuid().ToString("N"));
        try {
            progress("Unpacking and verifying Desktop Seasons…");
            Extract(staging);
            progress("Closing the previous Desktop Seasons version…");
            Process[] running = Process.GetProcessesByName("DesktopSeasons");
            // A running copy is asked to quit by writing "quit" to the command file, then each
            // process gets up to 6 seconds; if one is still alive, the IOException ends the
            // install and the finally block removes staging.
            if (running.Length > 0) {
                Directory.CreateDirectory(Data);
                File.WriteAllText(Path.Combine(Data, "command"), "quit");
                foreach (Process process in running) {
                    try { if (!process.WaitForExit(6000)) throw new IOException("Please quit Desktop Seasons and click Install again."); } finally { process.Dispose(); }
                }
            }
            string versionFolder = Path.GetDirectoryName(AppPath);
            // A same-version reinstall renames the existing folder with a millisecond timestamp
            // suffix, so the new folder can take its exact name.
            if (Directory.Exists(versionFolder)) Directory.Move(versionFolder, versionFolder + ".backup-" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            Directory.Move(staging, versionFolder);
            Directory.CreateDirectory(Data);
            // Existing options are kept and only GrassOnIcons is overwritten; if none exist, the
            // Preferences defaults are written together with the chosen value.
            Dictionary<string, object> settings = Preferences();
            settings["GrassOnIcons"] = grass;
            File.WriteAllText(Path.Combine(Data, "options.json"), Json.Serialize(settings));
            WriteUninstaller();
            progress("Adding Windows shortcuts…");
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Desktop Seasons");
            Directory.CreateDirectory(startMenu);
            Shortcut(Path.Combine(startMenu, "Desktop Seasons.lnk"), AppPath, "", Path.GetDirectoryName(AppPath));
            // The uninstall shortcut runs the Uninstall.ps1 written to Root just above through the
            // system PowerShell, with the same command line as the registry UninstallString.
            Shortcut(Path.Combine(startMenu, "Uninstall Desktop Seasons.lnk"), Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"), "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Root, "Uninstall.ps1") + "\"", Root);
            if (desktop) Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop Seasons.lnk"), AppPath, "", Path.GetDirectoryName(AppPath));
            // Writing under HKCU lists the app in the per-user installed programs without
            // administrator rights.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DesktopSeasons")) {
                key.SetValue("DisplayName", "Desktop Seasons"); key.SetValue("DisplayVersion", Version); key.SetValue("InstallLocation", Root);
                key.SetValue("DisplayIcon", AppPath);
                key.SetValue("UninstallString", "\"" + Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe") + "\" -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(Root, "Uninstall.ps1") + "\"");
                key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
                // EstimatedSize is in kilobytes, so the byte total is divided by 1024; for
                // example, 5,242,880 bytes of files becomes 5120.
                key.SetValue("EstimatedSize", (int)(new DirectoryInfo(versionFolder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024));
            }
            File.WriteAllText(Path.Combine(Root, "installed-version.txt"), Version);
            progress("Installed. Your desktop is ready for all four seasons.");
        } finally {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }
    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object with late binding, setting target,
    /// arguments, working folder and description before saving, then releases both COM objects.
    /// </summary>
    private static void Shortcut(string path, string target, string arguments, string working) {
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] {path});
        link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] {target});
        link.GetType().InvokeMember("Arguments", BindingFlags.SetProperty, null, link, new object[] {arguments});
        link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] {working});
        link.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] {"Winter, rain, fall and summer on your desktop"});
        shell.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, new object[0]);
        Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
    }
    /// <summary>
    /// Copies the embedded Uninstall.ps1 resource to Root, replacing any existing copy.
    /// </summary>
    private static void WriteUninstaller() {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Uninstall.ps1"))
        using (FileStream output = File.Create(Path.Combine(Root, "Uninstall.ps1"))) source.CopyTo(output);
    }
}

internal sealed class SetupWindow : Form {
    private readonly CheckBox desktop, grass, launch;
    private readonly Label status;
    private readonly Button install, cancel;
    /// <summary>
    /// True while the worker runs; the FormClosing handler uses it to refuse closing mid-install.
    /// </summary>
    private bool busy;
    internal SetupWindow() {
        Text = "Desktop Seasons Setup"; ClientSize = new Size(540, 385); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(246, 243, 234); ForeColor = Color.FromArgb(38, 61, 73); Font = new Font("Segoe UI", 10);
        Label title = new Label() {Text = "Desktop Seasons", Font = new Font("Segoe UI", 23, FontStyle.Bold), AutoSize = true, Left = 28, Top = 24};
        Label info = new Label() {Text = "Winter, rain, falling leaves and summer grass.\r\nWindows 10 / 11 (64-bit) · Version " + Setup.Version, Left = 30, Top = 85, Width = 480, Height = 55};
        desktop = new CheckBox() {Text = "Add a desktop shortcut", Checked = true, AutoSize = true}; desktop.SetBounds(30, 154, 460, 25);
        grass = new CheckBox() {Text = "Show summer grass on desktop icons", AutoSize = true}; grass.SetBounds(30, 184, 470, 25);
        // The grass box is checked when no saved value exists or the saved value is true, so a
        // first install defaults to on.
        Dictionary<string, object> preferences = Setup.Preferences(); grass.Checked = !preferences.ContainsKey("GrassOnIcons") || Convert.ToBoolean(preferences["GrassOnIcons"]);
        launch = new CheckBox() {Text = "Open Desktop Seasons after installation", Checked = true, AutoSize = true}; launch.SetBounds(30, 214, 470, 25);
        status = new Label() {Text = "Installs for your Windows account.\r\nNo administrator access or separate runtime needed.", AutoSize = false, Height = 48}; status.SetBounds(30, 253, 480, 48);
        install = new Button() {Text = "Install Desktop Seasons", Height = 40, Width = 220}; install.SetBounds(30, 316, 280, 40);
        cancel = new Button() {Text = "Close", Height = 40, Width = 90}; cancel.SetBounds(420, 316, 90, 40);
        Controls.AddRange(new Control[] {title, info, desktop, grass, launch, status, install, cancel});
        cancel.Click += (s, e) => Close(); FormClosing += (s, e) => { if (busy) e.Cancel = true; };
        install.Click += (s, e) => {
            // Checkbox states are copied on the UI thread, because DoWork runs on a pool thread
            // and must not read controls.
            bool addDesktop = desktop.Checked, iconGrass = grass.Checked, openAfter = launch.Checked;
            busy = true; install.Enabled = cancel.Enabled = desktop.Enabled = grass.Enabled = launch.Enabled = false;
            BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true };
            // Install's progress callback goes through ReportProgress, so ProgressChanged updates
            // the label on the UI thread.
            worker.DoWork += delegate { Setup.Install(addDesktop, iconGrass, text => worker.ReportProgress(0, text)); };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args) { status.Text = Convert.ToString(args.UserState); };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
                busy = false;
                // An exception thrown in Install arrives here as args.Error; the controls are
                // re-enabled so Install can be retried.
                if (args.Error != null) {
                    status.Text = "Installation could not finish. You can retry.";
                    install.Enabled = cancel.Enabled = desktop.Enabled = grass.Enabled = launch.Enabled = true;
                    MessageBox.Show(this, args.Error.Message, "Desktop Seasons Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                } else {
                    status.Text = "Installed. Your desktop is ready for all four seasons.";
                    install.Text = "Installed"; cancel.Enabled = true;
                    // Success writes a completion marker in Root and, if requested, starts the
                    // newly installed executable; Close is enabled again while Install stays
                    // disabled.
                    File.WriteAllText(Path.Combine(Setup.Root, "installer-completed.txt"), "Version " + Setup.Version + " installed successfully at " + DateTime.Now.ToString("O"));
                    if (openAfter) Process.Start(Setup.AppPath);
                }
                worker.Dispose();
            };
            worker.RunWorkerAsync();
        };
    }
}
