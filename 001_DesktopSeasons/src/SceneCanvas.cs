/*
 * Paints a seasonal desktop scene onto a WPF element that ignores the mouse. Each frame it draws,
 * in order, ledge fills, falling snow banks, particles, a winter tree, primary-only props, leaf
 * piles and snowmen, all taken from the shared Engine's time, mode and state. OnRender times each
 * Paint and keeps a smoothed paint cost and a frames-per-second figure. Ledge fills (snow, water,
 * leaves or grass) are costly, so DrawLedges records each one into a frozen DrawingGroup and bakes
 * it to a bitmap through Rasterizer. The bitmap is cached per surface id and rebaked only when the
 * surface or its contents change enough. Snowflake bitmaps are built by code and kept in a static
 * cache that every canvas shares.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopSeasons;

public sealed class SceneCanvas : FrameworkElement
{
    /// <summary>
    /// Shared by every canvas. Keys come from Flake as variant % 6 * 32 + opacity bucket, so there
    /// are at most 6 × 20 entries.
    /// </summary>
    static readonly Dictionary<int, BitmapSource> flakes = [];
    public readonly Engine E;
    public bool Primary;
    public bool DrawInteractiveForCapture;
    /// <summary>
    /// Paint counters for the FPS window: lastPaintCount and lastPaint mark where the current
    /// measuring window began.
    /// </summary>
    long paintCount, lastPaintCount;
    readonly Stopwatch paintClock = Stopwatch.StartNew();
    double lastPaint;
    /// <summary>
    /// Fps is refreshed about every two seconds. PaintMs is a moving average of Paint's cost in
    /// milliseconds.
    /// </summary>
    public double Fps, PaintMs;
    /// <summary>
    /// Per-surface bake state. Image, Rect and DrawSurface describe the bitmap now on screen.
    /// Surface, Mode, Time, Depth, Signature, Cuts and RequestedRect describe the latest requested
    /// bake, which may still be running in Pending.
    /// </summary>
    sealed class LedgeCache
    {
        public BitmapSource? Image;
        public Rect Rect;
        public Rect RequestedRect;
        public Surface? Surface, DrawSurface;
        public Mode Mode;
        public double Time, Depth, Signature;
        public int Cuts;
        public Task<BitmapSource>? Pending;
    }
    /// <summary>
    /// Keyed by surface id. DrawLedges adds entries on demand and drops those whose surface is no
    /// longer in E.Surfaces.
    /// </summary>
    readonly Dictionary<long, LedgeCache> ledges = [];
    /// <summary>
    /// Loaded once when the type is first used. Any failure leaves a single-entry array, so
    /// indexing by modulo never divides by zero.
    /// </summary>
    static string[] Quotes = LoadQuotes();

    public SceneCanvas(Engine e, bool primary)
    {
        E = e;
        Primary = primary;
        // Not hit-testable, so the canvas never takes mouse input from what lies under it.
        // Clipping keeps sprites that stray off-canvas from drawing outside.
        IsHitTestVisible = false; ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    protected override void OnRender(DrawingContext c)
    {
        base.OnRender(c);
        var clock = Stopwatch.StartNew();
        Paint(c);
        // Exponential average with weight 0.1: a PaintMs of 10 followed by a 20 ms frame gives 11.
        PaintMs = PaintMs * .9 + clock.Elapsed.TotalMilliseconds * .1;
        paintCount++;
        double now = paintClock.Elapsed.TotalSeconds;
        // The rate is recomputed only once more than two seconds have passed, e.g. 121 paints over
        // 2.01 s gives about 60 fps.
        if (now - lastPaint > 2) { Fps = (paintCount - lastPaintCount) / (now - lastPaint); lastPaint = now; lastPaintCount = paintCount; }
    }
    public void Paint(DrawingContext c)
    {
        // Width and height are forced to at least 1 so the clip stays a valid rectangle before the
        // engine has a size. The matching Pop is the last call in Paint.
        c.PushClip(new RectangleGeometry(new Rect(0, 0, Math.Max(1, E.Width), Math.Max(1, E.Height))));
        // Ledges are drawn first so every particle and prop paints over them.
        DrawLedges(c);
        // Snow banks slide down and fade out: at age 0.5 s the offset is 9 + 72.5 = 81.5 px.
        // Opacity stays 1 until about 0.85 s and reaches 0 at 1.26 s (0.63 at age 1.0).
        foreach (var bank in E.Banks) { var age = E.Time - bank.Started; SnowBank(c, bank.Surface, bank.Depths, 18 * age + 290 * age * age, Math.Clamp((1.26 - age) / .41, 0, 1)); }
        foreach (var p in E.Particles)
        {
            // In winter, kinds 0 and 1 become a flake bitmap 1.2 × size across, centred on the
            // particle. The other kinds fall through to the same cases as the other seasons.
            if (E.Mode == Mode.Winter && p.Kind < 2)
                c.DrawImage(Flake(p.Tint, p.Opacity), new Rect(p.X - p.Size * .6, p.Y - p.Size * .6, p.Size * 1.2, p.Size * 1.2));
            else if (p.Kind == 0) c.DrawLine(new Pen(Art.Color(0xb5ddec, .18 + p.Size * .035), p.Size > 7 ? .85 : .55), new Point(p.X, p.Y), new Point(p.X + p.Vx / p.Vy * p.Size, p.Y + p.Size));
            else if (p.Kind == 2) c.DrawLine(new Pen(Art.Color(0x95d6f3, .83 * Math.Clamp(p.Life * 1.8, 0, .82)), Math.Max(.65, p.Size * .75)) { StartLineCap = PenLineCap.Round }, new Point(p.X, p.Y), new Point(p.X - p.Vx * .014, p.Y - Math.Min(9, Math.Max(1.5, p.Vy * .025))));
            else Art.Leaf(c, p.X, p.Y, p.Rotation, p.Size, p.Tint);
        }
        // The tree stands at tree.Unit along its reservoir's surface and is raised by the local
        // snow depth, capped at 9.5 px. It fades in over 0.65 s and fades out over the last second
        // before 28 s, e.g. opacity 0.5 at 27.5 s.
        if (E.Mode == Mode.Winter && E.Tree is { } tree && E.Reservoirs.TryGetValue(tree.Surface, out var reservoir)) { double x = reservoir.Surface.X + tree.Unit * reservoir.Surface.Width, topY = reservoir.Surface.Y - Math.Min(9.5, reservoir.At(tree.Unit) * .7); c.PushOpacity(Math.Clamp(Math.Min((E.Time - tree.Started) / .65, tree.Started + 28 - E.Time), 0, 1)); Art.Sprite(c, tree.Decorated ? "ChristmasTree" : "Evergreen", new Rect(x - 22, topY - 54, 44, 54), false, true); c.Pop(); }
        // Scene props and figures are drawn only on the primary canvas, so they appear once even
        // when there are several canvases.
        if (Primary) Scenes(c);
        // Piles sit on their reservoir surface at pile.Unit of its width. The last argument comes
        // from the pile id, so it stays the same from frame to frame.
        foreach (var pile in E.Piles) { if (!E.Reservoirs.TryGetValue(pile.Surface, out var reserve)) continue; double x = reserve.Surface.X + pile.Unit * reserve.Surface.Width; Art.LeafPile(c, new Rect(x - pile.Width / 2, reserve.Surface.Y - pile.Height, pile.Width, pile.Height), pile.Id * 43 + 19); }
        if (E.Mode == Mode.Winter) { foreach (var ball in E.Snowmen.Balls.Where(b => b.Visible)) Art.Ball(c, ball.Center, ball.Radius, ball.Rotation); foreach (var man in E.Snowmen.Figures) Art.Snowman(c, man, E.Ground); }
        // Fragments fade over their last third of a second, since opacity is Remaining × 3 clamped
        // to 1.
        if (E.Mode == Mode.Winter) foreach (var fragment in E.Snowmen.Fragments) { c.PushOpacity(Math.Clamp(fragment.Remaining * 3, 0, 1)); Art.Ball(c, fragment.Center, fragment.Radius, 0); c.Pop(); }
        // Pops the canvas clip pushed at the start of Paint.
        c.Pop();
    }

    /// <summary>
    /// Builds, or takes from the cache, a 32×32 premultiplied flake. Opacity is quantized into 20
    /// buckets: opacity 0.5 gives bucket 10, and 0 is raised to bucket 1. Variant 7 at opacity 0.5
    /// gives key 1 × 32 + 10 = 42.
    /// </summary>
    static BitmapSource Flake(int variant, double opacity)
    {
        int bucket = Math.Clamp((int)Math.Round(opacity * 20), 1, 20);
        int key = variant % 6 * 32 + bucket;
        if (flakes.TryGetValue(key, out var image)) return image;
        var pixels = new byte[32 * 32 * 4];
        double angle = variant * .83, cos = Math.Cos(angle), sin = Math.Sin(angle);
        for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
        {
            // Pixel coordinates are centred on the bitmap, scaled by 1/5.1 and rotated by the
            // variant's angle.
            double u = (x - 15.5) / 5.1, v = (y - 15.5) / 5.1, a = u * cos - v * sin, b = u * sin + v * cos;
            // Two Gaussian blobs: a main body whose elongation depends on the variant, and a
            // smaller offset arm.
            double arm0 = Math.Exp(-(a * a / (.85 + variant * .075) + b * b / (.66 + variant % 3 * .11)) * .5);
            double arm1 = Math.Exp(-((a - .65) * (a - .65) * 1.7 + (b + .38) * (b + .38) * 2.0) * .5);
            // The weighted sum has a small floor of 0.035 removed and is rescaled, so a sum of 1
            // stays 1. Faint tails go to fully transparent.
            double alpha = Math.Max(0, Math.Min(1, (arm0 * .79 + arm1 * .21 - .035) / .965));
            byte value = (byte)Math.Round(alpha * (bucket / 20.0) * 255);
            int o = (y * 32 + x) * 4;
            // Pbgra32 stores blue, green, red, alpha. Blue equals alpha and green and red are
            // slightly lower, giving a faint blue tint while keeping every channel within the
            // premultiplied limit.
            pixels[o] = value; pixels[o + 1] = (byte)(value * .98); pixels[o + 2] = (byte)(value * .96); pixels[o + 3] = value;
        }
        // The stride of 128 is 32 pixels × 4 bytes. Freezing lets the one bitmap be shared by
        // every canvas.
        var source = BitmapSource.Create(32, 32, 96, 96, PixelFormats.Pbgra32, null, pixels, 128); source.Freeze();
        flakes[key] = source; return source;
    }
    /// <summary>
    /// Drops every cached ledge bitmap and any bake in progress, so the next paint rebakes each
    /// surface from scratch.
    /// </summary>
    public void ResetSeason() { ledges.Clear(); InvalidateVisual(); }

    void DrawLedges(DrawingContext c)
    {
        // Time budget for this call: bakes that are not forced by a change start only while less
        // than 2 ms have been spent here.
        var work = Stopwatch.StartNew();
        // Iterates in reverse, so surfaces that come earlier in E.Surfaces are drawn last and end
        // up on top.
        foreach (var surface in E.Surfaces.AsEnumerable().Reverse())
        {
            // Surfaces that don't collect, have no reservoir, or have no uncovered span are
            // skipped, and they get no cache entry.
            if (!E.Collects(surface) || !E.Reservoirs.TryGetValue(surface.Id, out var collector) || surface.Exposed.Count == 0) continue;
            if (!ledges.TryGetValue(surface.Id, out var cache)) { cache = new(); ledges[surface.Id] = cache; }
            // A finished bake is promoted: the requested rectangle and surface become the
            // displayed ones along with the image.
            if (cache.Pending?.IsCompletedSuccessfully == true) { cache.Image = cache.Pending.Result; cache.Rect = cache.RequestedRect; cache.DrawSurface = cache.Surface; cache.Pending = null; }
            // A failed bake clears the image. The Image == null test below then requests a fresh
            // bake.
            if (cache.Pending?.IsFaulted == true) { cache.Pending = null; cache.Image = null; }
            // Compares against the surface recorded at the last request, not against the one on
            // screen.
            bool changed = cache.Surface == null || cache.Mode != E.Mode || cache.Surface.Frame != surface.Frame || cache.Surface.CornerRadius != surface.CornerRadius || !cache.Surface.Exposed.SequenceEqual(surface.Exposed);
            // In winter, the total snow depth serves as a cheap change measure. Other modes use
            // depth or cuts instead.
            double signature = E.Mode == Mode.Winter ? collector.Snow.Sum() : 0;
            // Minimum seconds between rebakes that come from accumulation: Rain rebakes at up to
            // about 45 per second, Fall at 2.
            double interval = E.Mode switch { Mode.Winter => .18, Mode.Rain => 1 / 45.0, Mode.Fall => .5, Mode.Summer => .12, _ => 1 / 45.0 };
            bool receiving = E.Mode == Mode.Rain || (E.Mode == Mode.Winter && Math.Abs(signature - cache.Signature) > .025) || (E.Mode == Mode.Fall && Math.Abs(collector.Depth - cache.Depth) > .05) || (E.Mode == Mode.Summer && (Math.Abs(collector.Depth - cache.Depth) > .4 || (surface.Floor && E.Cuts.Count != cache.Cuts)));
            // Only one bake per surface at a time. A rebake starts on a shape change, on new
            // content once the interval has passed and the budget is left, or when engine time has
            // gone back past the last bake. For example, winter snow moving from 10.00 to 10.03
            // after 0.2 s and within the budget starts a bake.
            if (cache.Pending == null && (changed || (receiving || cache.Image == null) && E.Time - cache.Time >= interval && work.Elapsed.TotalMilliseconds < 2 || E.Time < cache.Time))
            {
                // The band starts 42 px above the surface top, is at most 96 px tall, and is cut
                // to the canvas. For example, X −20, End 300, Y 100 on a 1920×1080 canvas gives
                // (0, 58, 300, 96).
                var bounds = new Rect(Math.Max(0, surface.X), Math.Max(0, surface.Y - 42), Math.Max(1, Math.Min(E.Width, surface.End) - Math.Max(0, surface.X)), Math.Max(0, Math.Min(96, E.Height - Math.Max(0, surface.Y - 42))));
                // The height is zero when the band would start below the canvas bottom, so there
                // is nothing to bake.
                if (bounds.Height <= 0) continue;
                var group = new DrawingGroup();
                using (var g = group.Open())
                {
                    // Shifts drawing so that the band's top-left becomes the bitmap origin.
                    g.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
                    foreach (var (clipLeft, clipRight) in surface.Exposed)
                    {
                        // Each exposed span gets its own clip, so fill appears only where the
                        // surface is uncovered. The 0.01 floor keeps a zero-width span a valid
                        // rectangle.
                        g.PushClip(new RectangleGeometry(new Rect(clipLeft, bounds.Y, Math.Max(.01, clipRight - clipLeft), bounds.Height)));
                        switch (E.Mode) { case Mode.Winter: SnowBank(g, surface, collector.Snow, 0, 1); break; case Mode.Rain: Water(g, collector); break; case Mode.Fall: Leaves(g, collector); break; case Mode.Summer: Grass(g, collector); break; }
                        g.Pop();
                    }
                    g.Pop();
                }
                group.Freeze();
                // On a season change the old image is dropped, so the previous season's fill isn't
                // shown while the new bake runs.
                if (cache.Mode != E.Mode) cache.Image = null;
                // Records the inputs of this bake, which the change and threshold tests compare
                // against on later frames.
                cache.Surface = surface; cache.Mode = E.Mode; cache.Time = E.Time; cache.Depth = collector.Depth; cache.Cuts = E.Cuts.Count; cache.Signature = signature;
                cache.RequestedRect = bounds;
                // For capture, the bake runs synchronously so the image is present in this same
                // frame.
                if (DrawInteractiveForCapture)
                {
                    cache.Image = Rasterizer.BakeHere(group, (int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height));
                    cache.Rect = bounds; cache.DrawSurface = surface;
                }
                else cache.Pending = Rasterizer.Bake(group, (int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height));
            }
            // Nothing is drawn until some bake has completed for this surface.
            if (cache.Image != null && cache.DrawSurface != null)
            {
                // Offsets the bitmap by how far the surface has moved since it was baked: baked at
                // X 100 and now at 130, it draws 30 px to the right.
                var rect = new Rect(cache.Rect.X + surface.X - cache.DrawSurface.X, cache.Rect.Y + surface.Y - cache.DrawSurface.Y, cache.Rect.Width, cache.Rect.Height);
                foreach (var (clipLeft, clipRight) in surface.Exposed)
                {
                    // The clip reaches 44 px up and 100 px tall, slightly larger than the 42/96
                    // bake band, so the bitmap's edge isn't clipped by rounding.
                    c.PushClip(new RectangleGeometry(new Rect(clipLeft, Math.Max(0, surface.Y - 44), Math.Max(.01, clipRight - clipLeft), Math.Max(0, Math.Min(100, E.Height - Math.Max(0, surface.Y - 44))))));
                    // Shear maps x to x + k(y − Y) with k up to ±0.08. Rows on the surface line
                    // stay put, and a point 10 px above it moves 0.8 px, so the grass sways
                    // without a rebake.
                    if (E.Mode == Mode.Summer) c.PushTransform(new MatrixTransform(new Matrix(1, 0, Math.Sin(E.Time * 1.3) * .08, 1, -surface.Y * Math.Sin(E.Time * 1.3) * .08, 0)));
                    c.DrawImage(cache.Image, rect);
                    if (E.Mode == Mode.Summer) c.Pop();
                    c.Pop();
                }
            }
        }
        // Removes caches for surfaces that no longer exist. ToList copies the keys first, so the
        // dictionary isn't changed while it is being enumerated.
        foreach (long id in ledges.Keys.Where(id => !E.Surfaces.Any(surface => surface.Id == id)).ToList()) ledges.Remove(id);
    }
    /// <summary>
    /// Closed, filled figure through the points. It needs at least one point, and is frozen so it
    /// can be drawn into frozen groups.
    /// </summary>
    static StreamGeometry Polygon(IReadOnlyList<Point> points)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open()) { g.BeginFigure(points[0], true, true); g.PolyLineTo(points.Skip(1).ToList(), true, false); }
        geometry.Freeze(); return geometry;
    }
    /// <summary>
    /// Fills a snow profile over the surface. depth is sampled along the whole width, and
    /// displacement pushes the whole bank down.
    /// </summary>
    void SnowBank(DrawingContext c, Surface s, double[] depth, double displacement, double opacity)
    {
        // Nothing is drawn with fewer than two samples or when the deepest point is under 0.04.
        if (depth.Length < 2 || depth.Max() < .04) return;
        var centers = new List<Point>();
        // Depth is interpolated linearly, e.g. 11 samples over a width of 100 at x − X = 37 gives
        // unit 3.7, which is depth[3] + 0.7 × (depth[4] − depth[3]). Wave and tuft give a mass
        // between about 0.58 and 1.16. Ledges taper to zero within 15 px of their band ends.
        foreach (double x in s.RoofSamples(5)) { double unit = (x - s.X) / s.Width * (depth.Length - 1); int i = (int)unit; double mounded = depth[i] + (depth[Math.Min(i + 1, depth.Length - 1)] - depth[i]) * (unit - i); double segment = x - s.X; double wave = Math.Sin(segment * .069 + Math.Sin(segment * .013) * 3.2), tuft = Math.Cos(segment * .21 + Math.Sin(segment * .038) * 2.7); double mass = 0.87 + 0.19 * wave + 0.1 * tuft; double endShoulder = s.Floor ? 1 : Math.Min(1, Math.Min(x - s.BandStart, s.BandEnd - x) / 15); centers.Add(new(x, s.HeightAt(x) + displacement + (s.Floor ? 1.4 : .28) - Math.Max(0, mounded * mass + .36) * endShoulder)); }
        centers = s.CloseBand(centers, s.Floor ? 1.4 : .28, displacement);
        // Vertical gradient: nearly white at the top, turning pale blue at the bottom.
        var face = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) }; face.GradientStops.Add(new(Color.FromRgb(252, 255, 255), 0)); face.GradientStops.Add(new(Color.FromRgb(240, 250, 255), .66)); face.GradientStops.Add(new(Color.FromRgb(184, 217, 240), 1));
        // Opacity is below 1 only for falling banks. Baked ledges pass 1.
        c.PushOpacity(opacity); c.DrawGeometry(face, null, Polygon(centers)); c.Pop();
    }

    /// <summary>
    /// Draws a moving waterline on a surface plus a highlight line, with floor ripples or a bobbing
    /// ledge float.
    /// </summary>
    void Water(DrawingContext c, Reservoir r)
    {
        var s = r.Surface;
        var centers = new List<Point>();
        foreach (double x in s.RoofSamples(4))
        {
            double unit = (x - s.X) / s.Width; double endShoulder = s.Floor ? 1 : Math.Min(1, Math.Min(x - s.BandStart, s.BandEnd - x) / 10);
            double slowSeiche = Math.Sin(x * .036 - E.Time * 1.6) * (s.Floor ? 1.6 : .35);
            double disturbance = Math.Sin(x * .098 + E.Time * 3.8) * (.35 + r.Disturbance * .16);
            // The ends move in opposite directions: unit 0 goes by −Tilt/2 and unit 1 by +Tilt/2,
            // swinging with the sine.
            double sloshTilt = r.Tilt * (unit - .5) * Math.Sin(E.Time * 4.6);
            // Depth never falls below 0.15 before the taper, so a thin line of water always shows.
            // Ledges taper within 10 px of their ends.
            double waterDepth = Math.Max(.15, r.Depth + slowSeiche + disturbance + sloshTilt) * endShoulder;
            centers.Add(new(x, s.HeightAt(x) + (s.Floor ? 1.4 : .28) - waterDepth));
        }
        // The top line is copied before the band is closed, so the highlight stroke follows only
        // the surface of the water.
        var edge = centers.ToArray(); centers = s.CloseBand(centers, s.Floor ? 1.4 : .28, 0);
        var water = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) }; water.GradientStops.Add(new(Color.FromArgb(168, 154, 229, 238), 0)); water.GradientStops.Add(new(Color.FromArgb(186, 33, 122, 166), .45)); water.GradientStops.Add(new(Color.FromArgb(219, 22, 77, 114), 1));
        c.DrawGeometry(water, null, Polygon(centers));
        var top = new StreamGeometry(); using (var g = top.Open()) { g.BeginFigure(edge[0], false, false); g.PolyLineTo(edge.Skip(1).ToArray(), true, false); }
        c.DrawGeometry(null, new Pen(Art.Color(0xc8f8f4, .76), .75), top);
        // On the floor, faint ripple dashes every 35 px at 20%, 38% and 56% of the depth below the
        // top, in turn, drifting by up to 5 px.
        if (s.Floor) for (int i = 0; i < Math.Max(1, s.Width / 35); i++) { double x = i * 35 + Math.Sin(E.Time * .4 + i) * 5, y = s.Y - r.Depth * (.2 + i % 3 * .18); c.DrawLine(new Pen(Art.Color(0xb4eef1, .18), .55), new(x, y), new(x + 10 + i % 4 * 3, y)); }
        // After 4 s, ledges wider than 110 px get a float every 29 s. It stays 25 s, fading in
        // over 0.7 s and out over the last second, and its flag alternates each whole second.
        if (!s.Floor && E.Time > 4 && s.Width > 110) { double age = (E.Time - 4) % 29; if (age < 25) { c.PushOpacity(Math.Clamp(Math.Min(age / .7, 25 - age), 0, 1)); Art.Buoy(c, s.X + s.Width * .68, s.Y - r.Depth + Math.Sin(E.Time * 2.1) * 1.1, (int)E.Time % 2 == 0); c.Pop(); } }
    }
    /// <summary>
    /// On the floor, the depth inside any cut is capped by a regrowing minimum. For Fall it is 0.45
    /// + 0.035/s; otherwise 2.3 + 0.12/s, e.g. 3.5 for a cut made 10 s ago.
    /// </summary>
    double CutDepth(Reservoir r, double x)
    {
        double gully = r.Depth;
        if (r.Surface.Floor) foreach (var cut in E.Cuts.Where(c => x >= c.Left && x <= c.Right)) gully = Math.Min(gully, (E.Mode == Mode.Fall ? .45 : 2.3) + Math.Max(0, E.Time - cut.Started) * (E.Mode == Mode.Fall ? .035 : .12));
        return gully;
    }
    void Grass(DrawingContext c, Reservoir r)
    {
        // One grass sample about every 1.25 px, with samples + 1 heights, all starting at the
        // reservoir depth.
        var s = r.Surface; int samples = Math.Max(2, (int)Math.Ceiling(s.Width / 1.25)); var h = Enumerable.Repeat(r.Depth, samples + 1).ToArray();
        // Cut indices round inward with ceiling and floor, so only samples fully inside a cut are
        // shortened. Regrowth uses the same summer figures as CutDepth.
        if (s.Floor) foreach (var cut in E.Cuts) { int i0 = Math.Clamp((int)Math.Ceiling((cut.Left - s.X) / s.Width * samples), 0, samples), i1 = Math.Clamp((int)Math.Floor((cut.Right - s.X) / s.Width * samples), 0, samples); double min = 2.3 + Math.Max(0, E.Time - cut.Started) * .12; for (int i = i0; i <= i1; i++) h[i] = Math.Min(h[i], min); }
        // A dark soil strip under the blades across the band.
        Art.Box(c, s.BandStart, s.Y + .15, s.BandEnd - s.BandStart, 1.45, 0x425a2b);
        var colors = new uint[] { 0x577a32, 0x779c42, 0x9ab957 };
        // Blades are split into three interleaved lanes (i mod 3), each drawn as one geometry with
        // its own green, so there are only three draw calls.
        for (int lane = 0; lane < 3; lane++)
        {
            var geometry = new StreamGeometry(); using (var g = geometry.Open())
                for (int i = lane; i <= samples; i += 3)
                {
                    double unit = (double)i / samples, x = s.X + s.Width * unit;
                    if (x < s.BandStart || x > s.BandEnd) continue;
                    // Hash from the sample index into [0, 1), so each blade keeps its height and
                    // lean across rebakes.
                    double seed = Math.Sin(i * 127.1) * 43758.5453; double jitter = seed - Math.Floor(seed);
                    double capWidth = s.Floor ? 1 : Math.Min(1, Math.Min(x - s.BandStart, s.BandEnd - x) / 5);
                    // Height is 50% to 102% of the local depth, never under 0.3, and ledges taper
                    // within 5 px of their ends.
                    double blade = Math.Max(.3, h[i] * (.5 + jitter * .52) * capWidth);
                    double crown = s.HeightAt(x) + (s.Floor ? 1.4 : .8);
                    // Wind sway is at most 1.6 px and at most 15% of the blade height.
                    double wind = Math.Sin(E.Time * 1.3 + x * .14) * Math.Min(1.6, blade * .15);
                    double lean = (jitter - .5) * Math.Min(3, blade * .3) + wind;
                    // Each blade is a quadratic curve from the crown to its tip, with the control
                    // point low and near the base so the bend grows toward the tip.
                    g.BeginFigure(new(x, crown), false, false); g.QuadraticBezierTo(new(x + lean * .2, crown - blade * .55), new(x + lean, crown - blade), true, false);
                }
            c.DrawGeometry(null, new Pen(Art.Color(colors[lane]), .7), geometry);
        }
    }
    /// <summary>
    /// Stacks leaf sprites in columns 4.1 px apart, following the depth of the cut areas.
    /// </summary>
    void Leaves(DrawingContext c, Reservoir r)
    {
        // Deterministic hash into [0, 1), so leaf positions stay the same across rebakes.
        static double Noise(int seed) { double s = Math.Sin(seed * 12.9898) * 43758.5453; return s - Math.Floor(s); }
        var s = r.Surface; int columns = Math.Max(2, (int)Math.Ceiling(s.Width / 4.1));
        // Leaves appear only where depth is over 0.4, in ceil(depth / 1.9) layers 1.5 px apart:
        // depth 5 gives 3 layers. Ledges taper within 8 px of their ends, and the tint index
        // cycles through 0 to 4.
        for (int i = 0; i <= columns; i++) { double x = s.X + Math.Min(s.Width, i * 4.1); if (x < s.BandStart || x > s.BandEnd) continue; double opening = s.Floor ? 1 : Math.Min(1, Math.Min(x - s.BandStart, s.BandEnd - x) / 8); double depth = CutDepth(r, x) * opening; double r0 = Noise(i * 73 + 19); if (depth > .4) for (int layer = 0; layer < Math.Max(1, (int)Math.Ceiling(depth / 1.9)); layer++) Art.Leaf(c, x + Noise(i * 19 + layer * 7) * 2.5, s.HeightAt(x) + .28 - layer * 1.5 - .6, r0 * 5 + layer, 1.8 + r0 * 1.3, (i + layer * 3) % 5); }
    }

    /// <summary>
    /// The house box is 128×192, standing on the ground at 52% of the width, at least 310 and at
    /// most width − 145. When Age yields more than 5 it sinks by (age − 5)^1.45 × 8, e.g. about
    /// 21.9 px at age 7.
    /// </summary>
    public static Rect HouseRect(Engine e)
    {
        double dip = e.Clock.Age(48, 150, 39, e.Clock.Feature) is { } age && age > 5 ? Math.Pow(age - 5, 1.45) * 8 : 0;
        return new(Math.Min(Math.Max(310, e.Width * .52), e.Width - 145), e.Ground - 192 - dip, 128, 192);
    }
    void Scenes(DrawingContext c)
    {
        double t = E.Time, ground = E.Ground, width = E.Width;
        // Winter has its own scene and skips the people and props below.
        if (E.Mode == Mode.Winter) { Winter(c); return; }
        if (E.Mode is Mode.Summer or Mode.Fall) Props.Patio(c, 8, ground - 10, 286, 10, false);
        People(c);
        if (E.Mode == Mode.Rain)
        {
            // The plane crosses from right to left over width + 410 px in 18 s. The banner text
            // moves to the next quote every 900 s.
            if (E.Clock.Age(45, 900, 18, E.Clock.Feature) is { } flight) Art.Plane(c, width + 12 - flight / 18 * (width + 410), ground - E.Height * .72 - 65 + Math.Sin(flight) * 5, t, Quotes[(int)(t / 900) % Quotes.Length]);
            // Shows only during the first 0.48 s: flicker is cos²(29·flash) fading linearly to 0.
            // The sprite is the canvas height minus 64 (at least 40) tall and keeps the image's
            // aspect ratio.
            if (E.Clock.Age(180, 180, 120, E.Clock.Lightning) is { } flash && flash < .48) { double flicker = Math.Pow(Math.Cos(flash * 29), 2) * Math.Max(0, 1 - flash / .48), h = Math.Max(40, E.Height - 64), xx = 144 + Math.Sin(t * .52 + 2.1) * 13; var image = Art.Image("Lightning", true); double aspect = (double)image.PixelWidth / image.PixelHeight; c.PushOpacity(flicker); Art.Sprite(c, "Lightning", new(xx - h * aspect / 2, ground - 64 - h, h * aspect, h), true, false); c.Pop(); }
            // Two floats, 16 s apart on a 53 s cycle, each shown for 28 s. They fade in over 1.3 s
            // and out over 2 s, and ride on the depth of the floor reservoir (id −1).
            for (int boat = 0; boat < 2; boat++) { double age = (t + boat * 16) % 53; if (age >= 28) continue; double water = E.Reservoirs.TryGetValue(-1, out var res) ? res.Depth : 0; c.PushOpacity(Math.Clamp(Math.Min(age / 1.3, (28 - age) / 2), 0, 1)); Art.Buoy(c, width * (boat == 0 ? .47 : .79), ground - water + 1 + Math.Sin(t * 1.6 + boat * 2), boat == 1); c.Pop(); }
            // The clip removes everything below the waterline. The hull rises 15 px as amount
            // ramps up over the first 4 s and back down over the last 4 s of 22.
            if (E.Clock.Age(19, 83, 22, E.Clock.Submarine) is { } submarine) { double water = E.Reservoirs.TryGetValue(-1, out var res) ? res.Depth : 0, amount = Math.Min(1, Math.Min(submarine / 4, (22 - submarine) / 4)); c.PushClip(new RectangleGeometry(new(0, 0, width, Math.Max(0, ground - water + .5)))); Props.Submarine(c, width * .68, ground - water + 16 - amount * 15, t); c.Pop(); }
        }
        if (E.Mode == Mode.Summer)
        {
            // The house fades out over the last 3 s of the 39 s window, and the second argument
            // ramps from 0 to 1 over its first 3 s.
            if (!E.Clock.HouseDismissed) { var house = HouseRect(E); var dip = E.Clock.Age(48, 150, 39, E.Clock.Feature); c.PushOpacity(dip is { } settle ? Math.Clamp((39 - settle) / 3, 0, 1) : 1); Props.House(c, house, dip is { } rising ? Math.Min(1, rising / 3) : 0); c.Pop(); }
            // Shown 28 s of every 48, fading in over 1 s and out over 2 s.
            double flamingo = (t + 5) % 48; if (flamingo < 28) { c.PushOpacity(Math.Clamp(Math.Min(flamingo, (28 - flamingo) / 2), 0, 1)); Props.Flamingo(c, width * .77, ground - .5); c.Pop(); }
            double spray = t % 37; if (spray < 23) { c.PushOpacity(Math.Clamp(Math.Min(spray, (23 - spray) / 2), 0, 1)); Props.Sprinkler(c, width * .36, ground - .5, t); c.Pop(); }
            // Three balls on a 5.1 s cycle, each in the air from 1.05 to 3.1 s on a 110 px arc. At
            // age 2.075, unit is 0.5, the peak. Ball 2 travels left.
            for (int ball = 0; ball < 3; ball++) { double age = (t + ball * 1.7) % 5.1; if (age <= 1.05 || age >= 3.1) continue; double unit = (age - 1.05) / 2.05, direction = ball == 2 ? -1 : 1, x = new[] { 52d, 134, 216 }[ball] + direction * unit * width, y = ground - 10 - 14 - Math.Sin(unit * Math.PI) * 110; Art.Oval(c, x - 1.5, y - 1.5, 3, 3, 0xfff8e8, 1); }
        }
        // Vehicle timing: at 1920 px wide in summer, crossing 2066 px at 39 px/s takes about 53 s
        // and the period is max(78, 69) = 78 s. Rain uses a fixed 95 s.
        double sceneWidth = E.Mode == Mode.Rain ? 168 : 96, speed = E.Mode == Mode.Rain ? 52.0 : 39.0, duration = (width + sceneWidth + 50) / speed, period = E.Mode == Mode.Rain ? 95 : Math.Max(78, duration + 16);
        // The vehicle enters just off the left edge and moves right at the chosen speed.
        if (E.Clock.Age(E.Mode == Mode.Rain ? 7 : 9, period, duration, E.Clock.Vehicle) is double seconds) { double x = -sceneWidth - 15 + seconds * speed; if (E.Mode == Mode.Rain) Art.Boat(c, x + 34, ground - (E.Reservoirs.TryGetValue(-1, out var sea) ? sea.Depth : 0) + 2 + Math.Sin(t * 1.3) * .8); else Props.Mower(c, x, ground, t, E.Mode == Mode.Fall); }
    }
    static string[] LoadQuotes()
    {
        // The file is read from Assets beside the program. A missing file, bad JSON or a null
        // result all give the one-entry fallback.
        try { return JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "RainBannerQuotes.json"))) ?? ["YEI"]; }
        catch { return ["YEI"]; }
    }
    void People(DrawingContext c)
    {
        double ground = E.Ground - 10, t = E.Time;
        if (E.Mode == Mode.Rain)
        {
            ground = E.Ground - 37;
            // Pier posts every 58 px from x = 10 to 242, five in all, under a deck with a light
            // top rail.
            for (double x = 10; x <= 265; x += 58) { Art.Box(c, 12 + x, ground, 5, 38, 0x39484b); Art.Box(c, 13 + x, ground, 2, 38, 0x7c8d83); }
            Art.Box(c, 12, ground - 3, 268, 4, 0x5f736c); Art.Box(c, 12, ground - 3, 268, 1, 0xa2ab8d);
            for (int x = 5; x <= 264; x += 8) Art.Box(c, 12 + x, ground - 2, 1, 2, 0x405658);
            for (int k = 0; k < 3; k++)
            {
                // k 2 stands at a fixed spot and uses body kind 1. The other two drift up to 13 px
                // around 56 and 132.
                int kind = k == 2 ? 1 : k; double x = 12 + (k == 2 ? 244 : new[] { 56d, 132 }[k] + Math.Sin(t * (.43 + k * .09) + k * 2.1) * 13);
                // During a lightning window, figure 1 is replaced from 0.04 s by a sprite that
                // rises 16 px/s and fades over 2.1 s. The body stays hidden for the rest of the
                // 120 s window.
                if (k == 1 && E.Clock.Age(180, 180, 120, E.Clock.Lightning) is { } shock && shock is >= .04 and < 120)
                { if (shock < 2.1) { c.PushOpacity(1 - shock / 2.1); Art.Sprite(c, "spirit", new(x - 6, ground - 16 - shock * 16 - 11, 12, 11)); c.Pop(); } continue; }
                double sway = k == 2 ? 0 : Math.Sin(t * 7 + k * 2); Art.Body(c, kind, Mode.Rain, x, ground, -Math.Abs(sway) * .7, sway * .025, sway);
                if (k == 2) { Art.PixelLine(c, x + 12, ground - 15, x + 39, ground - 32, 0xb5af80); Art.PixelLine(c, x + 39, ground - 32, x + 42, ground + 12, 0xb1c7be); Art.Box(c, x + 41, ground + 10, 3, 2, 0xe8d5a4); Art.Box(c, x + 41, ground + 12, 3, 2, 0xba6e55); }
                else { Art.PixelLine(c, x + 11, ground - 15, x + 11, ground - 39, 0xc7c7a8); for (int row = 0; row < 8; row++) { double w = 12 - row; Art.Box(c, x + 11 - w, ground - 35 - row, w * 2, 1, (uint)(k == 0 ? 0x5e8d91 : 0xd2ba64)); } Art.PixelLine(c, x + 11, ground - 43, x + 4, ground - 35, 0xaac1ac); if (k == 0) Dog(c, x + 29, ground, t); }
            }
            return;
        }
        for (int k = 0; k < 3; k++)
        {
            double phase = t * (1.48 + k * .13) + k * 1.27; double x = 12 + new double[] { 30, 112, 214 }[k] + Math.Sin(phase) * (k == 1 || k == 2 ? 11 : 8);
            // The step bob only lifts the body, since y is minus the absolute value of the wave.
            double stepWave = Math.Sin(t * 10.4 + k * 1.71) * Math.Abs(Math.Cos(phase)), y = -Math.Abs(stepWave) * 1.35;
            double lean = stepWave * .045;
            Art.Body(c, k, E.Mode, x, ground, y, lean, stepWave);
            if (E.Mode == Mode.Fall) { if (k == 0) Props.Rake(c, x + 11, ground - 12 + y, t); if (k == 1) { Art.PixelLine(c, x + 12, ground - 17, x + 32, ground - 9, 0x9b794d); Dog(c, x + 29, ground, t); } if (k == 2) Props.Kite(c, x - 11, ground - 15 + y, t); }
            else Props.Club(c, x + (k == 2 ? -10 : 10), ground - 14 + y, k == 2 ? -1 : 1, t + k * 1.7);
        }
    }
    /// <summary>
    /// The sprite is placed on whole pixels. Legs shift through a four-step cycle at 9 steps per
    /// second, and the tail marker flicks on even steps.
    /// </summary>
    static void Dog(DrawingContext c, double x, double y, double t)
    {
        Art.Sprite(c, "hound", new(Math.Round(x) - 8, Math.Round(y) - 11, 20, 9));
        int step = (int)(t * 9) % 4; double forward = step == 1 ? 1 : step == 3 ? -1 : 0; Art.Box(c, x - 4 + forward, y - 3, 2, 3, 0x8c643f); Art.Box(c, x + 5 - forward, y - 3, 2, 3, 0xdca86b); Art.Box(c, x - 4 + forward, y - 1, 3, 1, 0x344348); Art.Box(c, x + 5 - forward, y - 1, 3, 1, 0x344348); Art.Box(c, x - 8, y - 9 - (step % 2 == 0 ? 1 : 0), 1, 3, 0x8c643f);
    }
    void Winter(DrawingContext c)
    {
        double t = E.Time, ground = E.Ground, width = E.Width;
        // Scale is width × 0.34 clamped to 155..258, over 246, capped at 1. 600 px gives about
        // 0.83, and 1920 px gives 1.
        double figureScale = Math.Min(1, Math.Min(258, Math.Max(155, width * .34)) / 246.0);
        Props.Patio(c, 8, ground - 12, 246 * figureScale + 32, 12, true);
        // An 8 s cycle of four 2 s phases, with throws going 0→2, 2→0, 1→3, 3→1.
        int phase = (int)(t / 2) % 4; double localTime = t % 2;
        int donor = new[] { 0, 2, 1, 3 }[phase], receiver = new[] { 2, 0, 3, 1 }[phase];
        var snowX = Enumerable.Range(0,4).Select(i=>new[]{24.0,77,166,222}[i]+Math.Sin(t*(1.48+i*.13)+i*1.27)*(i==1||i==2?11:8)).ToArray();
        // Figures and the thrown snowball are drawn in local units from the patio's origin. Both
        // transforms are popped together after the snowball.
        c.PushTransform(new TranslateTransform(12, ground - 12)); c.PushTransform(new ScaleTransform(figureScale, figureScale));
        for (int k = 0; k < 4; k++)
        {
            // Within each 2 s phase: the donor lifts from 0.21 to 0.55 s and carries until 0.82 s,
            // and the receiver crouches from 1.14 to 1.59 s.
            bool lift = k == donor && localTime is >= .21 and < .55, carry = k == donor && localTime is >= .55 and < .82, catching = k == receiver && localTime is >= 1.14 and < 1.59;
            double walkPhase = t * (1.48 + k * .13) + k * 1.27, stride = Math.Abs(Math.Cos(walkPhase)), step = Math.Sin(t * 10.4 + k * 1.71) * stride;
            double direction = k < 2 ? 1.0 : -1; double lean = lift ? -direction * Math.Sin((localTime - .21) / .34 * Math.PI / 2) * .23 : carry ? direction * (.82 - localTime) * .78 : step * .045;
            Art.Body(c, k, Mode.Winter, snowX[k], 0, catching ? 3.3 : -Math.Abs(step) * 1.35, lean, step);
        }
        // The ball flies from 0.55 to 1.29 s on a 29-unit arc. Then seven dots burst outward at
        // the receiver, fading by 1.58 s.
        if (localTime is >= .55 and < 1.29) { double u = (localTime - .55) / .74; double x = snowX[donor] + (snowX[receiver] - snowX[donor]) * u, y = -13 - Math.Sin(u * Math.PI) * 29; Art.Oval(c, x - 1.8, y - 1.8, 3.6, 3.6, 0xeff8ff, 1); }
        else if (localTime is >= 1.29 and < 1.58) { double u = (localTime - 1.29) / .29; for (int i = 0; i < 7; i++) { double angle = i * Math.PI * 2 / 7, radius = 1 + u * 13; Art.Oval(c, snowX[receiver] + Math.Cos(angle) * radius, -13 + Math.Sin(angle) * radius, 1.9, 1.9, 0xe1f2ff, 1 - u); } }
        c.Pop(); c.Pop();
        // The sleigh crosses right to left in 10.2 s of its 15 s window. Parcels keep falling and
        // fading after it has gone.
        if (E.Clock.Age(900, 900, 15, E.Clock.Feature) is { } age)
        {
            // Width is 25% of the canvas clamped to 216..409, and height keeps a 947:138 ratio.
            double size = Math.Min(409, Math.Max(216, width * .25)), height = size * 138 / 947, travel = width + size + 28;
            double x = width + 12 - travel * age / 10.2, sleighY = E.Height * .72 + Math.Sin(age * 1.6) * 13 + Math.Sin(age * 4.5) * 2.3;
            if (age <= 10.2) Art.Sprite(c, "Sleigh", new Rect(x, ground - height - sleighY, size, height));
            double[] releases = [2.35, 3.62, 4.98, 6.18, 7.45];
            for (int i = 0; i < releases.Length; i++)
            {
                double release = releases[i]; if (age < release) continue;
                double releaseX = width + 12 - travel * release / 10.2, releaseSleighY = E.Height * .72 + Math.Sin(release*1.6)*13+Math.Sin(release*4.5)*2.3 + height*.47;
                // carryDuration solves releaseY − 23t − 192.5t² = 19, the time to fall to 19 px
                // with an initial speed of 23 and gravity 385. A drop of 100 px takes about 0.66
                // s.
                double elapsed = age - release, carryDuration = (-23 + Math.Sqrt(529 + 770 * Math.Max(0, releaseSleighY - 19))) / 385;
                // After landing, a bounce up to 13 px decays to nothing over 0.58 s.
                double flight = elapsed - carryDuration, sway = Math.Abs(Math.Sin(flight * 10.5)) * 13 * Math.Max(0, 1 - flight / .58);
                // Each parcel drifts left at 34 px/s until 0.35 s after landing, and stays at
                // least 12 px inside the canvas.
                double boxX = Math.Clamp(releaseX + size * .92 - Math.Min(elapsed, carryDuration + .35) * 34, 12, width - 12), y = flight <= 0 ? releaseSleighY - 23 * elapsed - 385 * elapsed*elapsed/2 : 19 + sway;
                // It fades out over the 0.72 s ending 4.6 s after landing, and then is skipped.
                double opacity = flight <= 0 ? 1 : Math.Clamp((4.6 - flight) / .72, 0, 1);
                // Widths alternate between 24 and 22 px, and heights keep each texture's aspect
                // ratio.
                if (opacity <= 0) continue; c.PushOpacity(opacity); var texture = Art.Image(new[] { "ParcelRed", "ParcelBlue", "ParcelGold" }[i % 3]); double bw = i % 2 == 0 ? 24 : 22, bh = bw * texture.PixelHeight / texture.PixelWidth; Art.Sprite(c, new[] { "ParcelRed", "ParcelBlue", "ParcelGold" }[i % 3], new Rect(boxX - bw / 2, ground - y - bh / 2, bw, bh)); c.Pop();
            }
        }
        DrawSnowplow(c, ground, width);
    }
    void DrawSnowplow(DrawingContext c, double ground, double width)
    {
        // The plow crosses the canvas, its own width and 94 px of margin at 86 px/s.
        double plowWidth = SnowplowPose.WidthFor(width); double traversal = (width + plowWidth + 94) / 86;
        if (E.Clock.Age(5, 72, traversal, E.Clock.Vehicle) is not { } travel) return;
        var pose = SnowplowPose.At(travel, width, ground);
        // Soft ground shadows under the three wheel positions, drawn before the body.
        foreach (double unit in new double[] { 163, 453, 712 }) { var p = pose.WheelCenter(unit); c.DrawEllipse(Art.Color(0x304454, .19), null, new(p.X, ground + .2), pose.WheelRadius * .82, .4); }
        Art.Sprite(c, "Snowplow", pose.Sprite);
        // Rotation is the distance covered over the wheel radius, in degrees, so the wheels roll
        // without slipping.
        foreach (double unit in new double[] { 163, 453, 712 }) { var p = pose.WheelCenter(unit); var size = 130 * pose.Scale; c.PushTransform(new RotateTransform(travel * 86 / pose.WheelRadius * 180 / Math.PI, p.X, p.Y)); c.DrawImage(Art.Wheel((int)unit), new Rect(p.X - size, p.Y - size, size * 2, size * 2)); c.Pop(); }
        if (!E.Reservoirs.TryGetValue(-1, out var floor)) return;
        // Floor snow depth at a point ahead of the blade, as a fraction of the floor's width
        // clamped to 0..1.
        double SnowAhead(double offset) => floor.At(Math.Clamp((pose.BladeX + offset - floor.Surface.X) / floor.Surface.Width, 0, 1));
        // No spray when the snow within 10 to 24 px ahead is shallower than 0.15.
        double pack = Math.Max(SnowAhead(10), SnowAhead(24)); if (pack < .15) return;
        // Plume length is 22..42 px and height 3.5..18 px, both growing with depth.
        double plume = Math.Clamp(20 + pack * 1.35, 22, 42), height = Math.Clamp(pack + 3.5, 3.5, 18), startX = pose.BladeX - .4, surface = pose.ContactY;
        for (int jet = 0; jet < 3; jet++)
        {
            double lateral = plume * new[] { 1, .94, .79 }[jet], rise = height * new[] { .86, 1, .95 }[jet], origin = startX + jet * .35;
            var path = new List<Point> { new(origin, surface) };
            // The profile is sin(πu)^0.7 × e^(−1.7u) × 1.9, rising quickly and then trailing off,
            // plus a small ripple that moves with travel.
            for (int step = 0; step <= 30; step++) { double u = step / 30.0; double profile = Math.Pow(Math.Max(0, Math.Sin(Math.PI * u)), .7) * Math.Exp(-u * 1.7)*1.9; double ripple = Math.Sin(u*Math.PI*5-travel*5)*.045*Math.Sin(Math.PI*u); path.Add(new(origin + u * lateral, surface - Math.Max(0, rise * (profile + ripple)))); }
            // Each jet closes back to the contact line. The three are drawn darkest to lightest,
            // so the lightest lies on top.
            path.Add(new(origin + lateral, surface)); Art.Shape(c, path, new uint[] { 0xa8c4d5, 0xd8eaf3, 0xf5fbff }[jet]);
        }
    }
}
