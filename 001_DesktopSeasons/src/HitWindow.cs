/*
 * Gives an overlay region its own small native window so mouse presses over that region reach the
 * program. Each instance creates a topmost, non-activating layered popup sized to its HitSpec
 * rectangle, scaled and offset onto the owner's monitor. A shared static map from window handle to
 * instance lets the single window procedure route messages back to the right object and its spec
 * callbacks. Show must run before Update can move anything, and Close destroys the window after
 * ending any drag in progress.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace DesktopSeasons;

public sealed class HitWindow(Overlay owner, HitSpec spec) {
  const uint captureChanged = 0x0215;
  static readonly Dictionary<nint, HitWindow> windows = [];
  /// <summary>
  /// Held in a static field so the delegate handed to the native window class stays reachable for
  /// the whole process.
  /// </summary>
  static readonly Native.WndProc procedure = Dispatch;
  static bool registered;
  bool dragging;
  nint handle;
  readonly Overlay owner = owner;
  HitSpec spec = spec;
  public string Id => spec.Id;
  public long Handle => handle.ToInt64();
  /// <summary>
  /// Converts the rectangle's center to screen pixels and compares the handle Native.HitRoot gives
  /// for that point with this window's own handle.
  /// </summary>
  public bool RoutesInput() => Native.HitRoot(
    owner.Monitor.X + (spec.Rect.X + spec.Rect.Width / 2) * owner.Scale,
    owner.Monitor.Y + (spec.Rect.Y + spec.Rect.Height / 2) * owner.Scale
  ) == handle.ToInt64();

  static nint Dispatch(nint h, uint message, nint w, nint l) {
    if (windows.TryGetValue(h, out var self)) {
      // Answering with no-activate keeps a click from taking focus away from the window the user
      // is working in.
      if (message == Native.MOUSEACTIVATE) {
        return (nint)Native.MA_NOACTIVATE;
      }
      if (message is Native.LBUTTONDOWN or Native.MOUSEMOVE or Native.LBUTTONUP) {
        Native.GetCursorPos(out var cursor);
        // Maps the screen cursor back to overlay units: with the monitor at X 1920 and scale 1.5,
        // a cursor at 2070 gives 100.
        var p = new Point(
          (cursor.X - self.owner.Monitor.X) / self.owner.Scale,
          (cursor.Y - self.owner.Monitor.Y) / self.owner.Scale
        );
        if (message == Native.LBUTTONDOWN) {
          // The spec decides whether this press starts a drag, and only then is the mouse
          // captured, so moves and the release still arrive outside the window.
          self.dragging = self.spec.Pressed(p);
          if (self.dragging) {
            Native.SetCapture(h);
          }
          return nint.Zero;
        }
        if (message == Native.MOUSEMOVE && self.dragging) {
          self.spec.Dragged?.Invoke(p);
          return nint.Zero;
        }
        if (message == Native.LBUTTONUP && self.dragging) {
          self.spec.Released?.Invoke();
          // Clearing the flag before ReleaseCapture stops the capture-changed message it triggers
          // from firing Released a second time.
          self.dragging = false;
          Native.ReleaseCapture();
          return nint.Zero;
        }
      }
      // When something else takes the capture away, the drag ends the same way a button release
      // would.
      if (message == captureChanged && self.dragging) {
        self.spec.Released?.Invoke();
        self.dragging = false;
      }
    }
    return Native.DefWindowProc(h, message, w, l);
  }

  public void Show() {
    if (handle != nint.Zero) {
      return;
    }
    var module = Native.GetModuleHandle(null);
    if (!registered) {
      var wc = new Native.WindowClass {
        size = (uint)Marshal.SizeOf<Native.WindowClass>(),
        name = "DesktopSeasonsInput",
        proc = procedure,
        instance = module,
        background = Native.GetStockObject(Native.BLACK_BRUSH)
      };
      _ = Native.RegisterClassEx(ref wc);
      registered = true;
    }
    // Created at 1×1 at the origin and then placed by the Update call below.
    handle = Native.CreateWindowEx(
      Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOPMOST,
      "DesktopSeasonsInput", "Desktop Seasons interaction", Native.WS_POPUP, 0, 0, 1, 1,
      nint.Zero, nint.Zero, module, nint.Zero
    );
    if (handle == nint.Zero) {
      throw new InvalidOperationException("Cannot create a seasons interaction region");
    }
    windows[handle] = this;
    // An alpha of 1 out of 255 makes the window practically invisible.
    Native.SetLayeredWindowAttributes(handle, 0, 1, Native.LWA_ALPHA);
    Update(spec);
  }

  public void Update(HitSpec value) {
    var unchanged = spec.Rect == value.Rect;
    spec = value;
    // The spec is always replaced, but the window only moves when the rectangle changed or it is
    // not yet visible. For example, rect X 10 at scale 1.25 on a monitor at X 0 lands on pixel 12,
    // and sizes round up with a floor of 1 pixel.
    if (handle == nint.Zero || unchanged && Native.IsWindowVisible(handle)) {
      return;
    }
    var r = spec.Rect;
    Native.SetWindowPos(
      handle, new nint(-1),
      (int)Math.Round(owner.Monitor.X + r.X * owner.Scale),
      (int)Math.Round(owner.Monitor.Y + r.Y * owner.Scale),
      Math.Max(1, (int)Math.Ceiling(r.Width * owner.Scale)),
      Math.Max(1, (int)Math.Ceiling(r.Height * owner.Scale)),
      Native.SWP_SHOWWINDOW | Native.SWP_NOACTIVATE
    );
  }

  public void Close() {
    if (handle == nint.Zero) {
      return;
    }
    // A drag in progress is finished first so the spec always sees Released.
    if (dragging) {
      spec.Released?.Invoke();
      dragging = false;
      Native.ReleaseCapture();
    }
    // The map entry goes before the window is destroyed, and the handle is reset so Show can build
    // a new window later.
    _ = windows.Remove(handle);
    _ = Native.DestroyWindow(handle);
    handle = nint.Zero;
  }
}
