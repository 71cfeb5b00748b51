/*
 * Turns screen-pixel window, desktop icon and circle rectangles on one monitor into
 * monitor-relative surfaces, dividing positions by scale, and gives each the horizontal spans of
 * its top edge that nothing covers. Windows are taken in list order, and every earlier window, in
 * range or not, hides the spans and icons beneath it. A floor surface at the bottom of the work
 * area is always added last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DesktopSeasons;

static class Geometry
{
    internal static List<Surface> Surfaces(Rect monitor, Rect work, double scale,
        List<(long Key, Rect Rect)> windows)
    {
        var surfaces = new List<Surface>();
        var upper = new List<Rect>();
        foreach (var (key, raw) in windows)
        {
            if (Rect.Intersect(raw, monitor).IsEmpty) continue;
            double x = (raw.Left - monitor.Left) / scale, y = (raw.Top - monitor.Top) / scale;
            double w = raw.Width / scale;
            var r = new Rect(x, y, w, raw.Height / scale);
            if (y >= 0 && y < monitor.Height / scale && !Native.NonCollecting.Contains(key))
            {
                var segs = new List<(double Start, double End)> { (Math.Max(0, x), Math.Min(monitor.Width / scale, x + w)) };
                // A cover counts when it overlaps the band from 18 above the top edge to 1 below
                // it.
                foreach (var u in upper.Where(c => c.Top <= y + 1 && c.Bottom > y - 18))
                {
                    var next = new List<(double Start, double End)>();
                    foreach (var s in segs)
                    {
                        // A cover from 40 to 60 splits the span (0, 100) into (0, 40) and (60,
                        // 100).
                        if (u.Right <= s.Start || u.Left >= s.End) { next.Add(s); continue; }
                        if (u.Left > s.Start) next.Add((s.Start, Math.Min(s.End, u.Left)));
                        if (u.Right < s.End) next.Add((Math.Max(s.Start, u.Right), s.End));
                    }
                    segs = next;
                }
                // Spans 2 units wide or less are dropped.
                surfaces.Add(new Surface(key, r, false, segs.Where(e => e.End - e.Start > 2).ToList())
                { CornerRadius = Native.WindowRadius(key) });
            }
            upper.Add(r);
        }
        foreach (var (iconKey, iconRect) in DesktopIcons.Snapshot())
        {
            if (Rect.Intersect(iconRect, monitor).IsEmpty) continue;
            double x = (iconRect.Left - monitor.Left) / scale, y = (iconRect.Top - monitor.Top) / scale;
            double w = iconRect.Width / scale;
            // An icon is skipped when any window touches a 14-high band that starts 4 above the
            // icon.
            if (upper.Any(c => c.IntersectsWith(new Rect(x, y - 4, w, 14)))) continue;
            surfaces.Add(new Surface(iconKey, new Rect(x, y, w, iconRect.Height / scale), false,
                new List<(double Start, double End)> { (x, x + w) })
            { Icon = true });
        }
        if (CircleBridge.Read() is (var circleKey, var circleRect)
            && !Rect.Intersect(circleRect, monitor).IsEmpty)
        {
            double x = (circleRect.X - monitor.X) / scale, y = (circleRect.Y - monitor.Y) / scale;
            double d = circleRect.Width / scale;
            // The circle goes first in the list, and its span is the middle of its diameter, from
            // 19% to 81%, clamped to the monitor.
            surfaces.Insert(0, new Surface(circleKey, new Rect(x, y, d, d), false,
                new List<(double Start, double End)> { (Math.Max(0, x + d * 0.19), Math.Min(monitor.Width / scale, x + d * 0.81)) })
            { Circle = true });
        }
        // The floor has key -1 and is 1 unit high.
        double floor = (work.Bottom - monitor.Top) / scale;
        surfaces.Add(new Surface(-1, new Rect(0, floor, monitor.Width / scale, 1), true,
            new List<(double Start, double End)> { (0, monitor.Width / scale) }));
        return surfaces;
    }
}
