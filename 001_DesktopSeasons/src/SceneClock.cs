namespace DesktopSeasons;

/// <summary>
/// The animation state that changes only with time and scene interactions.
/// Rain, snow, ground, and layout do not alter these events.
/// </summary>
public sealed class SceneClock
{
    /// <summary>Non-negative seasonal animation time in seconds.</summary>
    public double Time;

    /// <summary>The universal once/every/duration feature state.</summary>
    public double? Feature;

    /// <summary>The one snowplow.</summary>
    public double? Vehicle;

    /// <summary>The one lightning pass.</summary>
    public double? Lightning;

    /// <summary>The Winter submarine's independent lifetime.</summary>
    public double? Submarine;

    private double? previousBlade;

    /// <summary>
    /// Set when the Summer house is clicked away; Reset and a scene preview clear it.
    /// </summary>
    public bool HouseDismissed;

    public void Reset()
    {
        Time = 0d;
        Feature = Vehicle = Lightning = Submarine = previousBlade = null;
        HouseDismissed = false;
    }

    /// <summary>
    /// A negative dt is clamped to zero, so Time never runs backwards.
    /// </summary>
    public void Advance(double dt) => Time += Math.Max(0d, dt);

    /// <summary>
    /// Returns seconds into the current occurrence, or null between occurrences. For example, with
    /// first 5, every 72 and duration 10, Time 80 gives (80-5)%72 = 3, and Time 90 gives 13, which
    /// is null.
    /// </summary>
    public double? Age(double first, double every, double duration, double? preview = null)
    {
        // An active preview overrides the schedule only while it is inside its own duration.
        if (preview is double value && Time - value >= 0d && Time - value < duration)
        {
            return Time - value;
        }

        if (Time < first)
        {
            return null;
        }

        var age = (Time - first) % every;
        return age < duration ? age : null;
    }

    /// <summary>Mows where the Winter snowplow's or the Fall and Summer mower's blade passed.</summary>
    public void Mow(Engine e)
    {
        var winter = e.Mode == Mode.Winter;
        // The Winter blade width is 11.5% of the screen, clamped to 86-124 px.
        var width = winter ? SnowplowPose.WidthFor(e.Width) : e.Mode == Mode.Rain ? 168d : 96d;
        var speed = winter ? 86d : e.Mode == Mode.Rain ? 52d : 39d;
        // This is the time needed to cross the screen plus the vehicle and a margin. At a width of
        // 1920 in Winter, (1920+124+94)/86 is about 24.9 s.
        var duration = (e.Width + width + (winter ? 94d : 50d)) / speed;
        var age = Age(winter ? 5d : e.Mode == Mode.Rain ? 7d : 9d,
            winter ? 72d : e.Mode == Mode.Rain ? 95d : Math.Max(78d, duration + 16d), duration, Vehicle);
        // Rain keeps its schedule but never mows. Clearing the blade stops the next pass from
        // mowing from a stale position.
        if (age is null || e.Mode == Mode.Rain)
        {
            previousBlade = null;
            return;
        }

        var traveled = winter ? -width - 81d + age.Value * speed : -width - 15d + age.Value * speed;
        var blade = winter
            ? SnowplowPose.At(age.Value, e.Width, e.Ground).BladeX
            : traveled + (e.Mode == Mode.Fall ? 58 : 74);
        // Only short forward steps mow. A backward or larger jump, such as a new pass or a frame
        // hitch, just re-anchors the blade.
        if (previousBlade is double prior && blade > prior && blade - prior < 35d)
        {
            e.Mow(prior, blade);
        }
        previousBlade = blade;
    }
}
