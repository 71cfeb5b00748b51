/*
 * Reads the desktop's icon list through UI Automation and returns rectangles that roughly cover
 * each icon's image. Snapshot returns a copy of the cached list at once and starts a background
 * Read only when none is running and the last one began more than 1.6 s ago, so the earliest calls
 * return an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;

namespace DesktopSeasons;

public static class DesktopIcons
{
    static List<(long Id, System.Windows.Rect Rect)> cache = [];
    static bool busy; static long last;
    static readonly object gate = new();

    public static List<(long Id, System.Windows.Rect Rect)> Snapshot()
    {
        lock (gate)
        {
            if (!busy && Environment.TickCount64 - last > 1600)
            {
                busy = true; last = Environment.TickCount64;
                Task.Run(Read).ContinueWith(t =>
                {
                    // A faulted Read keeps the old cache but still clears busy, so the next
                    // Snapshot can retry.
                    lock (gate) { if (t.IsCompletedSuccessfully) cache = t.Result; busy = false; }
                });
            }
            return [.. cache];
        }
    }

    static List<(long Id, System.Windows.Rect Rect)> Read()
    {
        var result = new List<(long, System.Windows.Rect)>();
        var roots = new List<IntPtr>();
        // Both Progman and WorkerW top-level windows are collected as places to look for the shell
        // view.
        Native.EnumWindows((window, _) => { var c = Native.Class(window); if (c is "Progman" or "WorkerW") roots.Add(window); return true; }, IntPtr.Zero);
        foreach (var root in roots)
        {
            var view = Native.FindWindowEx(root, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (view == IntPtr.Zero) continue;
            var list = Native.FindWindowEx(view, IntPtr.Zero, "SysListView32", null);
            if (list == IntPtr.Zero || !Native.IsWindowVisible(list)) continue;
            try
            {
                var items = AutomationElement.FromHandle(list)
                    .FindAll(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
                for (var i = 0; i < Math.Min(250, items.Count); i++)
                {
                    var rect = items[i].Current.BoundingRectangle;
                    if (rect.IsEmpty || rect.Width < 16 || rect.Height < 16) continue;
                    var margin = Math.Min(8, rect.Height * .11);
                    // Ids count down from -10000 by item index. The bounds shrink to the icon
                    // image: a 76×90 item gets margin 8 and becomes 50.16 wide and 53.2 tall,
                    // offset 12.92 in and 8 down.
                    result.Add((-10000 - i, new(rect.X + rect.Width * .17, rect.Y + margin, rect.Width * .66, Math.Min(rect.Height - 2 * margin, rect.Width * .7))));
                }
            }
            catch { }
        }
        return result;
    }
}
