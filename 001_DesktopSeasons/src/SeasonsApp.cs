/*
 * Runs a desktop weather overlay as a single-instance WPF app with one overlay window per screen,
 * a controls window and a tray icon. Start loads saved preferences, builds the UI and then starts
 * two polling timers: one re-reads window geometry every 400 ms, the other reads commands that
 * other launches drop into a shared data folder. Every change to the pause, lock, sleep, mode,
 * intensity or grass state goes through Apply. Apply pushes the state to the overlays and the
 * audio, and attaches or detaches the per-frame render callback. Frame advances each overlay's
 * model, tracks timing averages and writes diagnostics every two seconds.
 */
namespace DesktopSeasons;

using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using WF = System.Windows.Forms;

public sealed class SeasonsApp : Application
{
    /// <summary>
    /// Shared folder for the command, state, options.json and diagnostics.json files that this
    /// instance and later launches read and write.
    /// </summary>
    public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopSeasons");
    public List<Overlay> Overlays = [];
    public Mode Mode;
    public int Intensity = 1;
    public bool Paused = true;
    public bool SessionActive = true;
    public bool Sleeping = false;
    /// <summary>
    /// Animation runs only when the user has not paused, the session is unlocked and the machine is
    /// not suspended; each of the three flags is changed on its own.
    /// </summary>
    public bool Playing => !Paused && SessionActive && !Sleeping;
    public bool GrassOnIcons = true;
    public string Sound = "Off";
    public Audio Audio = new();
    public Controls? Controls;
    private readonly DispatcherTimer geometry = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly DispatcherTimer ipc = new(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Stopwatch time in seconds of the last frame or Apply call, so the next frame's delta never
    /// includes time spent paused.
    /// </summary>
    private double last;
    private long framesRendered;
    private long lastFrames;
    private double lastDiagnostic;
    private bool renderingSubscribed;
    /// <summary>
    /// Exponential moving averages in milliseconds (except measuredFps), reported only through
    /// diagnostics.json.
    /// </summary>
    private double measuredFps, frameCpuMs, advanceMs, interactionMs;
    private WF.NotifyIcon? tray;
    private Mutex? mutex;

    [STAThread]
    public static void Main(string[] args)
    {
        Native.SetProcessDpiAwarenessContext((IntPtr)(-4));
        var app = new SeasonsApp();
        app.Startup += (_, _) => app.Start(args);
        app.Run();
    }

    private void Start(string[] args)
    {
        Directory.CreateDirectory(Data);
        // The surface test returns before the mutex is taken, so it can run next to a live
        // instance, and closing its window ends the process.
        if (args.Contains("--surface-test")) { ShutdownMode = ShutdownMode.OnMainWindowClose; MainWindow = new SurfaceFixture(); MainWindow.Show(); return; }
        // first is true only for the launch that created the mutex; the mutex stays held until
        // Cleanup disposes it.
        mutex = new Mutex(true, @"Local.DesktopSeasons.Windows.v1", out bool first);
        // A later launch hands its request to the running instance through the command file, which
        // that instance's 300 ms ipc timer picks up, and then exits.
        if (!first) { File.WriteAllText(Path.Combine(Data, "command"), args.Contains("--toggle") ? "toggle" : "show"); Shutdown(); return; }
        // The process ends only through an explicit Shutdown call, such as tray Quit or a quit
        // command, so closing the controls window does not end it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            // A missing or malformed file throws and is swallowed, leaving the field defaults; a
            // saved Intensity of 5 is loaded as 2.
            Preferences? p = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Path.Combine(Data, "options.json")));
            if (p is not null) { Mode = p.Mode; Intensity = Math.Clamp(p.Intensity, 0, 2); GrassOnIcons = p.GrassOnIcons; }
        }
        catch { }
        // The self-test sees the loaded preferences but runs before any window, tray icon, event
        // hook or timer exists.
        if (args.Contains("--self-test")) { Verification.Run(this); Shutdown(); return; }

        Controls = new Controls(this);
        MainWindow = Controls;
        Controls.Show();
        CreateTray();
        Microsoft.Win32.SystemEvents.SessionSwitch += SessionChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerChanged;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += DisplaysChanged;
        Exit += (_, _) => Cleanup();
        SyncDisplays();
        geometry.Tick += (_, _) => Geometry(); geometry.Start();
        ipc.Tick += (_, _) => ReadCommand(); ipc.Start();
        last = watch.Elapsed.TotalSeconds;
        // Paused starts true, so a first launch with --toggle starts playing instead of waiting
        // for a command.
        if (args.Contains("--toggle")) Paused = false;
        Apply();
    }

    private void CreateTray()
    {
        tray = new WF.NotifyIcon { Text = "Desktop Seasons — paused", Icon = System.Drawing.SystemIcons.Application, Visible = true };
        var menu = new WF.ContextMenuStrip();
        menu.Items.Add("Desktop Seasons…", null, (_, _) => Dispatcher.Invoke(ShowControls));
        menu.Items.Add("Pause / Resume", null, (_, _) => Dispatcher.Invoke(() => { Paused = !Paused; Apply(); }));
        // A foreach variable is fresh on each pass, so each menu item's lambda sets its own mode.
        foreach (Mode m in Enum.GetValues<Mode>()) menu.Items.Add(m.ToString(), null, (_, _) => Dispatcher.Invoke(() => SetMode(m)));
        menu.Items.Add("Quit", null, (_, _) => Dispatcher.Invoke(() => Shutdown()));
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(ShowControls);
    }

    private void SessionChanged(object? s, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // SystemEvents handlers are queued onto the UI dispatcher; other switch reasons leave
        // SessionActive alone but still call Apply.
        Dispatcher.BeginInvoke(() => { if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) SessionActive = false; if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) SessionActive = true; Apply(); });
    }
    private void PowerChanged(object? s, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(() => { if (e.Mode == Microsoft.Win32.PowerModes.Suspend) Sleeping = true; if (e.Mode == Microsoft.Win32.PowerModes.Resume) Sleeping = false; Apply(); });
    }
    private void DisplaysChanged(object? s, EventArgs e) => Dispatcher.BeginInvoke(SyncDisplays);
    public void ShowControls() { Controls?.Show(); Controls?.Activate(); }

    public void SetMode(Mode m)
    {
        Mode = m;
        // The thunder sound option goes with rain only, so leaving Rain turns sound off.
        if (m != Mode.Rain && Sound == "Rain + Thunder") Sound = "Off";
        // Only a mode change resets each canvas's season; SetIntensity reconfigures the models but
        // keeps the canvases.
        foreach (Overlay o in Overlays) { o.Model.Configure(o.Width, o.Height, m, Intensity); o.Canvas.ResetSeason(); }
        Apply();
    }
    public void SetIntensity(int i)
    {
        Intensity = Math.Clamp(i, 0, 2);
        foreach (Overlay o in Overlays) o.Model.Configure(o.Width, o.Height, Mode, Intensity);
        Apply();
    }
    public void SetGrassOnIcons(bool enabled)
    {
        GrassOnIcons = enabled;
        foreach (Overlay o in Overlays) o.Model.GrassOnIcons = enabled;
        // Geometry runs now so surfaces are rebuilt at once rather than on the next 400 ms tick.
        Geometry();
        Apply();
    }

    /// <summary>
    /// Call after any state change. Apply is idempotent, and the renderingSubscribed flag keeps
    /// RenderFrame attached at most once.
    /// </summary>
    public void Apply()
    {
        foreach (Overlay o in Overlays) o.Model.GrassOnIcons = GrassOnIcons;
        last = watch.Elapsed.TotalSeconds;
        if (Playing && !renderingSubscribed) { System.Windows.Media.CompositionTarget.Rendering += RenderFrame; renderingSubscribed = true; }
        else if (!Playing && renderingSubscribed) { System.Windows.Media.CompositionTarget.Rendering -= RenderFrame; renderingSubscribed = false; }
        // An overlay on a monitor with a fullscreen window stays hidden even while playing; Frame
        // also skips its model.
        foreach (Overlay o in Overlays) { o.Visibility = Playing && !o.Fullscreen ? Visibility.Visible : Visibility.Hidden; o.EnsureComposition(); o.RefreshInteractions(); }
        Audio.Configure(Mode, Sound, Playing);
        if (tray is not null) tray.Text = "Desktop Seasons — " + Mode + (Playing ? " playing" : " paused");
        Controls?.UpdateState();
        // Writes "<pid> on" or "<pid> off" and then persists preferences, so every Apply call
        // writes both files.
        File.WriteAllText(Path.Combine(Data, "state"), Environment.ProcessId + " " + (Playing ? "on" : "off"));
        File.WriteAllText(Path.Combine(Data, "options.json"), JsonSerializer.Serialize(new Preferences(Mode, Intensity, GrassOnIcons)));
    }

    private void RenderFrame(object? sender, EventArgs args)
    {
        Frame();
    }

    private void Frame()
    {
        var frameWatch = System.Diagnostics.Stopwatch.StartNew();
        double now = watch.Elapsed.TotalSeconds;
        // The delta is clamped to 0–0.08 s; a 0.5 s stall advances the models by only 0.08 s, and
        // a backwards reading gives 0.
        double dt = Math.Min(0.08, Math.Max(0, now - last));
        last = now;
        foreach (Overlay o in Overlays) if (!o.Fullscreen)
        {
            var spotWatch = System.Diagnostics.Stopwatch.StartNew();
            o.Model.Advance(dt);
            // Timings are blended per overlay with weight 0.1. A 2 ms average and a 4 ms sample
            // give 2.2 ms.
            advanceMs = advanceMs * 0.9 + spotWatch.Elapsed.TotalMilliseconds * 0.1;
            o.Canvas.InvalidateVisual();
            spotWatch.Restart();
            o.RefreshInteractions();
            interactionMs = interactionMs * 0.9 + spotWatch.Elapsed.TotalMilliseconds * 0.1;
        }
        if (Mode == Mode.Rain && Overlays.Any(o => o.Model.Clock.Age(180, 180, 120, o.Model.Clock.Lightning) is double age && age < 0.48)) Audio.Lightning();
        Audio.Pulse();
        framesRendered++;
        frameCpuMs = frameCpuMs * 0.9 + frameWatch.Elapsed.TotalMilliseconds * 0.1;
        // Frames divided by elapsed time: 250 frames over 2.5 s give 100 fps. lastDiagnostic
        // starts at 0, so the first figure covers the time since the stopwatch started.
        if (now - lastDiagnostic > 2) { measuredFps = (framesRendered - lastFrames) / (now - lastDiagnostic); lastFrames = framesRendered; lastDiagnostic = now; WriteDiagnostics(); }
    }

    public void SyncDisplays()
    {
        // Tears down every overlay and builds one per current screen from its bounds and work
        // area, then runs Geometry and Apply so the new overlays get surfaces and visibility.
        foreach (Overlay o in Overlays) o.DisposeOverlay();
        Overlays.Clear();
        foreach (var screen in WF.Screen.AllScreens)
        {
            var b = screen.Bounds; var w = screen.WorkingArea;
            var overlay = new Overlay(this, new Rect(b.X, b.Y, b.Width, b.Height), new Rect(w.X, w.Y, w.Width, w.Height), screen.Primary);
            Overlays.Add(overlay); overlay.Show(); overlay.Place();
        }
        Geometry(); Apply();
    }

    private void Geometry()
    {
        // The window list is read once per pass and shared by all overlays.
        List<(long Id, Rect Frame)> all = Native.Windows();
        foreach (Overlay o in Overlays)
        {
            o.Fullscreen = Native.Fullscreen(o.Monitor);
            o.Visibility = Playing && !o.Fullscreen ? Visibility.Visible : Visibility.Hidden;
            o.EnsureComposition();
            var surfaces = DesktopSeasons.Geometry.Surfaces(o.Monitor, o.Work, o.Scale, all);
            // The id set holds every listed window, every surface and -1, whatever windows exist.
            HashSet<long> ids = all.Select(w => w.Id).Concat(surfaces.Select(s => s.Id)).Append(-1).ToHashSet();
            o.Model.UpdateSurfaces(surfaces, ids);
            o.Model.Snowmen.SetGround(o.Model.Ground);
            o.RefreshInteractions();
        }
    }

    private void WriteDiagnostics()
    {
        // Any failure here is swallowed, so writing diagnostics cannot break the frame loop or a
        // command.
        try
        {
            File.WriteAllText(Path.Combine(Data, "diagnostics.json"), JsonSerializer.Serialize(new
            {
                playing = Playing, mode = Mode.ToString(), sound = Sound, grassOnIcons = GrassOnIcons, frames = framesRendered, fps = measuredFps, frameCpuMs, advanceMs, interactionMs, renderTier = System.Windows.Media.RenderCapability.Tier >> 16,
                monitors = Overlays.Select(o => new
                {
                    bounds = o.Monitor, dpi = o.Scale, windowStyle = Native.GetLong(o.Handle, Native.GWL_STYLE).ToInt64(),
                    extendedStyle = Native.GetLong(o.Handle, Native.GWL_EXSTYLE).ToInt64(), fullscreen = o.Fullscreen, time = o.Model.Time,
                    surfaces = o.Model.Surfaces.Select(s =>
                    {
                        // Surfaces with a positive id are hit-tested at their horizontal centre,
                        // 160 units below their top, with coordinates scaled by o.Scale and offset
                        // by the monitor origin; other surfaces report 0.
                        long hit = s.Id > 0 ? Native.HitRoot(o.Monitor.X + (s.X + s.Width / 2) * o.Scale, o.Monitor.Y + (s.Y + 160) * o.Scale) : 0;
                        return new { id = s.Id, inputRoot = hit, frame = s.Frame, icon = s.Icon, circle = s.Circle,
                            depth = o.Model.Reservoirs.TryGetValue(s.Id, out var reservoir) ? reservoir.Depth : 0,
                            snow = o.Model.Reservoirs.TryGetValue(s.Id, out var occupied) ? occupied.Snow.Max() : 0 };
                    }),
                    interactionRegions = o.InteractionDiagnostics(), particles = o.Model.Particles.Count, renderFps = o.Canvas.Fps, paintMs = o.Canvas.PaintMs, banks = o.Model.Banks.Count, piles = o.Model.Piles.Count
                })
            }));
        }
        catch { }
    }

    /// <summary>
    /// Polled every 300 ms. Trim drops a trailing newline, and unknown commands are consumed and
    /// ignored.
    /// </summary>
    private void ReadCommand()
    {
        string path = Path.Combine(Data, "command");
        try
        {
            if (!File.Exists(path)) return;
            // A command runs only after the file is deleted. If reading or deleting raises an
            // IOException, the file stays and is retried on the next tick.
            string command = File.ReadAllText(path).Trim(); File.Delete(path);
            switch (command)
            {
                case "toggle": Paused = !Paused; Apply(); break;
                case "pause": Paused = true; Apply(); break;
                case "resume": Paused = false; Apply(); break;
                case "quit": Shutdown(); break;
                case "show": ShowControls(); break;
                case "diagnostics": WriteDiagnostics(); break;
                case "preview": foreach (var o in Overlays) { o.Model.Clock.Feature = o.Model.Time; o.Model.Clock.Vehicle = o.Model.Time; o.Model.Clock.HouseDismissed = false; } break;
                case "gentle": SetIntensity(0); break;
                case "medium": SetIntensity(1); break;
                case "flurry": SetIntensity(2); break;
                case "grass-icons-on": SetGrassOnIcons(true); break;
                case "grass-icons-off": SetGrassOnIcons(false); break;
                case "winter": SetMode(Mode.Winter); break;
                case "rain": SetMode(Mode.Rain); break;
                case "fall": SetMode(Mode.Fall); break;
                case "summer": SetMode(Mode.Summer); break;
            }
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Runs on Exit. It detaches the static SystemEvents handlers and the rendering callback, marks
    /// the state file off and disposes the mutex so a later launch becomes the first instance.
    /// </summary>
    private void Cleanup()
    {
        if (renderingSubscribed) System.Windows.Media.CompositionTarget.Rendering -= RenderFrame;
        renderingSubscribed = false;
        geometry.Stop(); ipc.Stop();
        foreach (Overlay o in Overlays) o.DisposeOverlay();
        Audio.Dispose();
        if (tray is not null) { tray.Visible = false; tray.Dispose(); }
        Microsoft.Win32.SystemEvents.SessionSwitch -= SessionChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerChanged;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplaysChanged;
        try { File.WriteAllText(Path.Combine(Data, "state"), Environment.ProcessId + " off"); } catch { }
        mutex?.Dispose();
    }

    /// <summary>
    /// GrassOnIcons defaults to true when options.json lacks that property.
    /// </summary>
    private record Preferences(Mode Mode, int Intensity, bool GrassOnIcons = true);
}
