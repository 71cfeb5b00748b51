using System.Windows;

namespace DesktopSeasons;

/// <summary>
/// A desktop-owned upper window surface. Every vehicle interpolates the same
/// roof profile; flat tops remain a deliberate fallback.
/// </summary>
public record Surface(
    long Id,
    Rect Frame,
    bool Floor,
    List<(double Start, double End)> Exposed)
{
    public double X => Frame.X;
    public double Y => Frame.Y;
    public double Width => Frame.Width;
    public double End => Frame.Right;

    /// <summary>DWM's native cap is copied from the Windows corner profile.</summary>
    public double CornerRadius { get; init; } = 8;
    public bool Icon { get; init; }
    public bool Circle { get; init; }

    /// <summary>The rounded roof is anchored at its top edge, not its visible rim.</summary>
    public double RoofRadius => Floor
        ? 0
        : Circle
            ? Width / 2
            : Math.Min(Icon ? 5 : CornerRadius, Math.Min(Width, Frame.Height) / 2);

    /// <summary>
    /// The band excludes the corner arcs, but a circle has no flat band, so it spans the full
    /// width.
    /// </summary>
    public double BandStart => X + (Circle ? 0 : RoofRadius);
    public double BandEnd => End - (Circle ? 0 : RoofRadius);

    public double[] RoofSamples(double step)
    {
        var samples = new SortedSet<double>();
        // A span of at least 0.01 and at least 2 steps keep the samples distinct. A span of 100
        // with step 8 gives ceil(12.5) = 13 steps and 14 samples.
        var span = Math.Max(0.01, BandEnd - BandStart);
        var steps = Math.Max(2, (int)Math.Ceiling(span / step));
        for (var i = 0; i <= steps; i++)
        {
            samples.Add(BandStart + span * i / steps);
        }
        // Add both ends of each final step so every overhang and cavity
        // terminates on an interior sample instead of running to either front.
        var edge = Circle ? RoofRadius : Math.Min(10, span / 2);
        // Half-pixel samples cover 10 px at each end, or the whole cap for a circle. The SortedSet
        // drops duplicates and keeps x ascending.
        for (var distance = 0d; distance <= edge; distance += 0.5)
        {
            samples.Add(BandStart + distance);
            samples.Add(BandEnd - distance);
        }
        return [.. samples];
    }

    public double HeightAt(double x)
    {
        if (Floor)
        {
            return Y;
        }
        var radius = RoofRadius;
        var flat = Circle ? 0 : Width / 2 - radius;
        // This is the distance past the flat half, clamped to 0..radius. With X=0, width 200 and
        // radius 8, x=2 gives 6, so the height is Y+8-√28 ≈ Y+2.71. The outer edge, x=0, gives
        // Y+8.
        var distance = Math.Min(radius, Math.Max(0, Math.Abs(x - (X + Width / 2)) - flat));
        return Y + radius - Math.Sqrt(Math.Max(0, radius * radius - distance * distance));
    }

    /// <summary>
    /// Creates a fill band bounded below by a per-x surface while preserving the
    /// upper contour. Circular roofs make this the exact chord under the cap.
    /// </summary>
    public List<Point> CloseBand(IReadOnlyList<Point> upper, double baselineOffset, double displacement = 0)
    {
        var points = upper.ToList();
        // The lower edge is added in reverse, so the polygon runs along the top and back along the
        // bottom without crossing itself.
        for (var i = upper.Count - 1; i >= 0; i--)
        {
            var x = upper[i].X;
            points.Add(new Point(x, HeightAt(x) + baselineOffset + displacement));
        }
        return points;
    }

    /// <summary>
    /// Both ends are inclusive. An empty Exposed list contains nothing.
    /// </summary>
    public bool Contains(double x) => Exposed.Any(e => x >= e.Start && x <= e.End);
}
