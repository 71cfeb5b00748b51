/*
 * Wraps Win32, DWM and GDI calls and builds three services on them: a transparent top-level host
 * that adopts a child window, a scan of visible top-level windows with their frames, and queries
 * for the window under a point, its corner radius and whether the foreground window covers a
 * monitor. Windows() walks windows in enumeration order and drops hidden, minimized, cloaked,
 * click-through, nearly transparent, shell, own-process and "Relay" windows. It also drops windows
 * whose frames are 60 by 30 pixels or smaller. As a side effect it refills NonCollecting. Frame is
 * shared by that scan and by Fullscreen, and ProcessName keeps a per-process-id cache across
 * scans.
 */
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DesktopSeasons;

internal static class Native
{
    /// <summary>
    /// Guards RegisterClassEx so the host class is registered at most once per process; it is set
    /// after the first attempt whatever that call returns.
    /// </summary>
    private static bool hostRegistered;
    /// <summary>
    /// Process-id to name cache for ProcessName; it is emptied wholesale once it holds more than
    /// 256 entries, before the next insert.
    /// </summary>
    private static readonly Dictionary<uint, string> processNames = [];
    /// <summary>
    /// Held in a static readonly field so the delegate stays reachable for as long as native code
    /// may call the registered class procedure. It answers message 0x84 with -1 and hands every
    /// other message to DefWindowProc.
    /// </summary>
    private static readonly WndProc hostProcedure = (h, m, w, l) => m == 0x84 ? (nint)(-1) : DefWindowProc(h, m, w, l);

    internal const int GWL_STYLE = -16, GWL_EXSTYLE = -20;
    internal const uint WS_POPUP = 0x80000000u;
    internal const uint WS_EX_TOPMOST = 0x00000008u, WS_EX_TRANSPARENT = 0x00000020u, WS_EX_TOOLWINDOW = 0x00000080u, WS_EX_LAYERED = 0x00080000u, WS_EX_NOACTIVATE = 0x08000000u;
    internal const uint LWA_ALPHA = 0x2u;
    internal const uint SWP_NOACTIVATE = 0x0010u, SWP_SHOWWINDOW = 0x0040u;
    internal const int BLACK_BRUSH = 4;
    /// <summary>Window messages (WM_*) and the WM_MOUSEACTIVATE answer.</summary>
    internal const uint MOUSEACTIVATE = 0x0021u, MOUSEMOVE = 0x0200u, LBUTTONDOWN = 0x0201u, LBUTTONUP = 0x0202u;
    internal const int MA_NOACTIVATE = 3;

    internal delegate nint WndProc(nint h, uint msg, nint w, nint l);
    internal delegate bool EnumProc(nint hwnd, nint data);
    /// <summary>
    /// Field order matches the Win32 POINT layout, so it marshals directly into GetCursorPos and
    /// WindowFromPoint.
    /// </summary>
    internal struct NativePoint
    {
        public int X, Y;
    }
    /// <summary>
    /// Fields follow the DWM MARGINS order (left, right, top, bottom), not the RECT order used by
    /// NativeRect.
    /// </summary>
    internal struct Margins
    {
        public int Left, Right, Top, Bottom;
    }
    internal struct NativeRect
    {
        public int Left, Top, Right, Bottom;

        /// <summary>
        /// Width and height are clamped at zero, so an inverted rectangle such as Left 100, Right
        /// 90 yields width 0 rather than a negative size.
        /// </summary>
        public Rect Rect => new(Left, Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top));
    }
    /// <summary>
    /// Sequential Unicode layout mirrors WNDCLASSEX; size must hold Marshal.SizeOf of this struct
    /// before RegisterClassEx is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WindowClass
    {
        public uint size, style;
        public WndProc proc;
        public int classExtra, windowExtra;
        public nint instance, icon, cursor, background;
        public string? menu, name;
        public nint smallIcon;
    }

    [DllImport("dwmapi.dll")]
    internal static extern int DwmExtendFrameIntoClientArea(nint h, ref Margins margins);

    [DllImport("user32.dll")]
    internal static extern bool SetLayeredWindowAttributes(nint h, uint color, byte alpha, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern ushort RegisterClassEx(ref WindowClass cls);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint CreateWindowEx(uint ex, string? cls, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint DefWindowProc(nint h, uint msg, nint w, nint l);

    [DllImport("user32.dll")]
    internal static extern nint SetParent(nint child, nint parent);

    [DllImport("user32.dll")]
    internal static extern bool DestroyWindow(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    internal static extern nint SetCapture(nint h);

    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("gdi32.dll")]
    internal static extern nint GetStockObject(int index);

    [DllImport("user32.dll")]
    internal static extern nint WindowFromPoint(NativePoint point);

    [DllImport("user32.dll")]
    internal static extern nint GetAncestor(nint window, uint flags);

    [DllImport("user32.dll")]
    internal static extern bool EnumWindows(EnumProc callback, nint data);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(nint h);

    [DllImport("user32.dll")]
    internal static extern bool IsZoomed(nint h);

    [DllImport("user32.dll")]
    internal static extern bool IsIconic(nint h);

    [DllImport("user32.dll")]
    internal static extern nint GetWindow(nint h, uint command);

    [DllImport("user32.dll")]
    internal static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);

    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint h, out NativeRect r);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint h, int attr, out NativeRect r, int size);

    [DllImport("dwmapi.dll")]
    internal static extern int DwmGetWindowAttribute(nint h, int attr, out int r, int size);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(nint h, System.Text.StringBuilder text, int count);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    internal static extern nint GetLong(nint h, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    internal static extern nint SetLong(nint h, int index, nint value);

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int height, uint flags);

    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDpiAwarenessContext(nint value);

    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(nint h);

    [DllImport("user32.dll")]
    internal static extern bool GetLayeredWindowAttributes(nint h, out uint color, out byte alpha, out uint flags);

    internal static void EnableGlass(nint h)
    {
        // FromHwnd finds no source for windows WPF does not own, such as the raw host, so only the
        // DWM step applies to them.
        var source = HwndSource.FromHwnd(h);
        if (source?.CompositionTarget is not null)
        {
            source.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
        }
        // Margins of -1 on every side extend the DWM frame over the whole client area, so
        // transparent pixels show what is behind.
        var margins = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        DwmExtendFrameIntoClientArea(h, ref margins);
    }

    /// <summary>
    /// Provides each layered child its own top-level owner. Desktop windows own
    /// their icons, so Win32 suppresses one layered view's paint inside the others;
    /// DirectComposition still presents every hosted visual. Top-level siblings do not.
    /// </summary>
    internal static nint CreateHost(nint child, Rect bounds)
    {
        const uint WS_VISIBLE = 0x10000000u;
        const long WS_CHILD = 0x40000000L;
        const uint SWP_NOZORDER = 0x0004u;
        var module = GetModuleHandle(null);
        if (!hostRegistered)
        {
            var cls = new WindowClass
            {
                size = (uint)Marshal.SizeOf<WindowClass>(),
                name = "DesktopSeasonsCompositionHost", proc = hostProcedure, instance = module
            };
            RegisterClassEx(ref cls);
            hostRegistered = true;
        }
        // The window is created as a visible, topmost, click-through, non-activating tool popup
        // that uses the class registered above.
        var host = CreateWindowEx(WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED, "DesktopSeasonsCompositionHost", "Desktop Seasons visual host",
            WS_POPUP | WS_VISIBLE, (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height, nint.Zero, nint.Zero, module, nint.Zero);
        if (host == nint.Zero)
        {
            throw new InvalidOperationException("Cannot create the seasons composition host");
        }
        // A layered window needs its attributes set before it is drawn; alpha 255 with LWA_ALPHA
        // keeps it fully opaque as a whole.
        SetLayeredWindowAttributes(host, 0, 255, LWA_ALPHA);
        EnableGlass(host);
        // Explorer will not raise a desktop child above the shell. Parenting the
        // child to a tool-window host keeps them together.
        SetLong(child, GWL_STYLE, new nint(GetLong(child, GWL_STYLE).ToInt64() & ~(long)WS_POPUP | WS_CHILD));
        SetParent(child, host);
        SetWindowPos(host, new nint(-1), (int)bounds.X, (int)bounds.Y, (int)bounds.Width, (int)bounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
        // The child is placed at 0,0 relative to its new parent and sized to match bounds, so it
        // fills the host exactly.
        SetWindowPos(child, nint.Zero, 0, 0, (int)bounds.Width, (int)bounds.Height, SWP_NOACTIVATE | SWP_NOZORDER | SWP_SHOWWINDOW);
        return host;
    }

    /// <summary>Top-level window currently under a physical-pixel point.</summary>
    internal static long HitRoot(double x, double y)
    {
        const uint GA_ROOT = 2u;
        // The coordinates are truncated toward zero before the lookup; GA_ROOT climbs from any
        // child control to its top-level window.
        return GetAncestor(WindowFromPoint(new NativePoint { X = (int)x, Y = (int)y }), GA_ROOT).ToInt64();
    }

    /// <summary>Windows 11 corner radius; other platforms have no rounded top edge.</summary>
    internal static double WindowRadius(long id)
    {
        var handle = new nint(id);
        // Maximized windows and builds below 22000 report a radius of 0 without asking DWM.
        if (IsZoomed(handle) || !OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            return 0d;
        }
        // A successful read maps 1 to 0 and 3 to 4; any other value, or a failed read, falls
        // through to the default of 8.
        if (DwmGetWindowAttribute(handle, 33, out int radius, 4) == 0)
        {
            if (radius == 1) return 0d;
            if (radius == 3) return 4d;
        }
        return 8d;
    }

    internal static string Class(nint h)
    {
        // Class names longer than the 256-character buffer come back truncated.
        var text = new System.Text.StringBuilder(256);
        GetClassName(h, text, 256);
        return text.ToString();
    }

    /// <summary>
    /// Ids of dialog-class and owned windows found by the last Windows() call; cleared at the start
    /// of each scan.
    /// </summary>
    internal static readonly HashSet<long> NonCollecting = [];

    internal static Rect Frame(nint h)
    {
        const int extendedFrameBounds = 9;
        // A nonzero HRESULT from DWM falls back to GetWindowRect, which can include the invisible
        // resize border.
        if (DwmGetWindowAttribute(h, extendedFrameBounds, out NativeRect r, Marshal.SizeOf<NativeRect>()) != 0)
        {
            GetWindowRect(h, out r);
        }
        return r.Rect;
    }

    /// <summary>
    /// Windows can return undocumented attribute codes across releases, so
    /// this is a pure policy instead of a hard-coded "valid" attribute list.
    /// There must be positive evidence of either a click-through window or a
    /// nearly invisible layered tint. Opaque windows remain valid support.
    /// </summary>
    internal static bool IgnoresOverlay(long ex, bool layeredAttributes, uint flags, byte alpha)
    {
        // Example: a layered window read successfully with LWA_ALPHA and alpha 37 is ignored,
        // while alpha 38 or more is kept. A window with WS_EX_TRANSPARENT is ignored whatever its
        // alpha.
        return (ex & WS_EX_TRANSPARENT) != 0 ||
            ((ex & WS_EX_LAYERED) != 0 && layeredAttributes && (flags & LWA_ALPHA) != 0 && alpha < 38);
    }

    private static string ProcessName(uint pid)
    {
        if (processNames.TryGetValue(pid, out var name))
        {
            return name;
        }
        try
        {
            // The lookup throws if the process has exited or cannot be opened; the catch turns
            // that into an empty name, which is not cached.
            name = Process.GetProcessById((int)pid).ProcessName;
            if (processNames.Count > 256)
            {
                processNames.Clear();
            }
            processNames[pid] = name;
            return name;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Physical-pixel top-level windows from topmost to background.
    /// </summary>
    internal static List<(long id, Rect frame)> Windows()
    {
        const int DWMWA_CLOAKED = 14;
        const uint GW_OWNER = 4u;
        // NonCollecting describes only the current scan, so it is cleared before the callback adds
        // to it.
        NonCollecting.Clear();
        var result = new List<(long id, Rect frame)>();
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h))
            {
                return true;
            }
            var ex = GetLong(h, GWL_EXSTYLE).ToInt64();
            // These defaults stand whenever the window is not layered, because the && skips
            // GetLayeredWindowAttributes for such windows.
            byte alpha = 255;
            uint flags = 0;
            var layeredAttributes = (ex & WS_EX_LAYERED) != 0 &&
                GetLayeredWindowAttributes(h, out uint _, out alpha, out flags);
            // Self-declared occluders are authoritative. Their class/area tests
            // are evidence to distinguish them from opaque application or desktop
            // windows, not permission to ignore a genuine translucent tint.
            if (IgnoresOverlay(ex, layeredAttributes, flags, alpha))
            {
                return true;
            }
            GetWindowThreadProcessId(h, out var pid);
            // Windows from this process and windows DWM reports as cloaked are skipped; a failed
            // cloak query counts as not cloaked.
            if (pid == Environment.ProcessId ||
                (DwmGetWindowAttribute(h, DWMWA_CLOAKED, out int cloaked, 4) == 0 && cloaked != 0))
            {
                return true;
            }
            var className = Class(h);
            // Explorer's surface, system controls, and proximity ToolTip widgets are not
            // user application chrome.
            if (className is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "tooltips_class32")
            {
                return true;
            }
            // Any exception while resolving the process name also drops the window.
            try
            {
                if (ProcessName(pid) == "Relay") return true;
            }
            catch
            {
                return true;
            }
            // Dialogs and owned windows are recorded before the size test, so an id can be in
            // NonCollecting while missing from the result.
            if (className == "#32770" || GetWindow(h, GW_OWNER) != nint.Zero)
            {
                NonCollecting.Add(h.ToInt64());
            }
            var frame = Frame(h);
            // Only frames wider than 60 and taller than 30 pixels are returned; for example, a 60
            // by 200 frame is dropped.
            if (frame.Width > 60 && frame.Height > 30)
            {
                result.Add((h.ToInt64(), frame));
            }
            return true;
        }, nint.Zero);
        return result;
    }

    internal static bool Fullscreen(Rect monitor)
    {
        var foreground = GetForegroundWindow();
        // No foreground window, or the desktop surface in front, never counts as fullscreen.
        if (foreground == nint.Zero || Class(foreground) is "Progman" or "WorkerW")
        {
            return false;
        }
        GetWindowThreadProcessId(foreground, out var pid);
        if (pid == Environment.ProcessId)
        {
            return false;
        }
        var r = Frame(foreground);
        // The frame must cover every monitor edge; a maximized frame of -8,-8 to 1928,1088 on a
        // 0,0 to 1920,1080 monitor qualifies.
        return r.Left <= monitor.Left && r.Top <= monitor.Top && r.Right >= monitor.Right && r.Bottom >= monitor.Bottom;
    }
}
