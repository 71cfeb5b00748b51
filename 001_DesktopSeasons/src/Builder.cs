/*
 * Runs a small snowman-building game along a ground line and works out where a snowplow sprite
 * sits over time. SnowmanBuilder holds the shared state: the balls, the stack of ball indices
 * being built, finished figures and debris fragments. Grab, Drag and Release change that state
 * from pointer input, and Advance changes it once per frame. Grab must succeed before Drag or
 * Release do anything, and Release passes an airborne ball to Advance by giving it a speed.
 * Advance either lands a falling ball through Place or breaks it through Shatter, and Plow wrecks
 * everything inside a horizontal span. SnowplowPose turns an age and a desktop width into sprite,
 * wheel and blade positions.
 */
using System.Windows;

namespace DesktopSeasons;

// Identified once when a completed snowman is destroyed later as a unit.
public record SnowFigure(int Id, double X, double[] Radii, double Started);

/// <summary>
/// Speed is null while the ball rests or is held, and holds a downward vertical speed while it
/// falls; a positive Respawn hides the ball.
/// </summary>
public sealed class SnowBall
{
    public Point Center;
    public double Radius;
    public double Rotation;
    public double Respawn; // Seconds until this ball appears again.
    public double? Speed;

    public double Bottom => Center.Y + Radius;
    public bool Visible => Respawn <= 0;
}

/// <summary>
/// Debris made by Burst; Remaining counts down in seconds and Advance drops the fragment once it
/// reaches zero.
/// </summary>
public sealed class Fragment
{
    public Point Center;
    public Vector Velocity;
    public double Radius;
    public double Remaining;
}

// Snow appears as three ordinary balls. A released ball falls with acceleration.
// A smaller ball landing on the top of a stack joins it; otherwise it shatters
// and appears again after a delay. Three stacked balls form a snowman, which
// melts completely after 28 seconds.
public sealed class SnowmanBuilder
{
    public List<SnowBall> Balls = new();
    public List<SnowFigure> Figures = new();
    public List<Fragment> Fragments = new();
    /// <summary>
    /// Outside Place the stack holds either zero or two entries: Place seeds it with two, Grab
    /// clears a lone base, and reaching three builds a figure and clears it.
    /// </summary>
    public List<int> Stack = new(); // Stack[0] is the base; later entries are each new top.
    public double Width;
    public double Time;
    public int? Held;

    /// <summary>
    /// Ball i always gets radius seed[i] and home fraction positions[i], so there are as many balls
    /// as seed entries.
    /// </summary>
    private double[] seed = { 12, 9, 6.5 }, positions = { .18, .5, .82 };
    /// <summary>
    /// Offset from the pointer to the ball centre, captured at Grab so the ball does not jump under
    /// the pointer.
    /// </summary>
    private Point anchor;
    private int nextFigure;

    public void Reset(double width)
    {
        Width = width;
        Ground = 170;
        // Every ball starts hidden, with staggered delays of .35, .53 and .71 s, so Advance brings
        // them in one after another through Respawn; Ground is set first because the centres use
        // it.
        Balls = seed.Select((r, i) => new SnowBall { Center = new Point(width * positions[i], Ground - r), Radius = r, Respawn = .35 + i * .18 }).ToList();
        Stack.Clear();
        Held = null;
        Figures.Clear();
        Fragments.Clear();
    }

    public void Resize(double width)
    {
        // A first call with no width acts as Reset; later calls scale each X by the width ratio,
        // e.g. 820 becomes 410 when 1000 shrinks to 500, and clamp only the balls.
        if (Width <= 0) { Reset(width); return; }
        double scale = width / Width;
        Width = width;
        foreach (var ball in Balls)
            ball.Center = new Point(Math.Clamp(ball.Center.X * scale, ball.Radius, Math.Max(ball.Radius, width - ball.Radius)), ball.Center.Y);
        for (int i = 0; i < Figures.Count; i++)
            Figures[i] = Figures[i] with { X = Figures[i].X * scale };
    }

    public double Ground;

    /// <summary>
    /// Shifts every ball by the same delta so that resting balls stay on the new ground; changes
    /// under .01 are ignored.
    /// </summary>
    public void SetGround(double y)
    {
        double delta = y - Ground;
        if (Math.Abs(delta) < .01) return;
        Ground = y;
        foreach (var ball in Balls) ball.Center = new Point(ball.Center.X, ball.Center.Y + delta);
    }

    public bool Grab(int i, Point p)
    {
        if (Held != null || i < 0 || i >= Balls.Count) return false;
        var ball = Balls[i];
        // A hit counts up to 1.5 past the rim; hidden or falling balls cannot be taken.
        if (!ball.Visible || ball.Speed != null || (ball.Center - p).Length > ball.Radius + 1.5) return false;
        if (Stack.Contains(i))
        {
            // Braced lower balls are excluded; removing the top reopens that
            // level for another ball.
            if (Stack.Last() != i) return false;
            Stack.RemoveAt(Stack.Count - 1);
            // Taking the top of a two-ball stack leaves only the base, which then becomes an
            // ordinary loose ball again.
            if (Stack.Count == 1) Stack.Clear();
        }
        Held = i;
        anchor = new Point(ball.Center.X - p.X, ball.Center.Y - p.Y);
        return true;
    }

    public void Drag(Point p)
    {
        if (Held is not int i) return;
        var ball = Balls[i];
        double y = p.Y + anchor.Y;
        // Rolling applies only when the ball already touches the ground and the pointer keeps it
        // within 4 of it; otherwise the ball is carried through the air.
        bool onGround = ball.Bottom >= Ground - 2 && y + ball.Radius >= Ground - 4;
        double x = Math.Clamp(p.X + anchor.X, ball.Radius, Math.Max(ball.Radius, Width - ball.Radius));
        if (onGround)
        {
            // Other balls on the ground act as walls on the side the ball started from.
            for (int j = 0; j < Balls.Count; j++)
            {
                var other = Balls[j];
                if (j == i || !other.Visible || other.Speed != null || other.Bottom < Ground - 2) continue;
                double keep = ball.Radius + other.Radius + 3;
                // The side is chosen from the ball's current centre, so a ball can never be
                // dragged through a grounded neighbour and keeps a 3-pixel gap from it.
                x = ball.Center.X < other.Center.X ? Math.Min(x, other.Center.X - keep) : Math.Max(x, other.Center.X + keep);
            }
        }
        double roll = x - ball.Center.X;
        // Rolling grows the ball: for example radius 9 rolled 50 gives sqrt(81 + 36) ≈ 10.8, and
        // growth stops at 26.
        double rolled = onGround
            ? Math.Min(26, Math.Sqrt(ball.Radius * ball.Radius
                                     + Math.Abs(roll) * .72))
            : ball.Radius;
        ball.Radius = rolled;
        ball.Center = new Point(Math.Clamp(x, rolled, Math.Max(rolled, Width - rolled)),
                                onGround ? Ground - rolled : Math.Min(Ground - rolled, Math.Max(rolled + 5, y)));
        // Rotation in radians is the distance rolled divided by the radius.
        if (onGround) ball.Rotation += roll / rolled;
    }

    public void Release()
    {
        if (Held is not int i) return;
        Held = null;
        var ball = Balls[i];
        // A ball more than .6 above the ground starts falling from rest; otherwise it is snapped
        // onto the ground.
        if (ball.Bottom < Ground - .6) ball.Speed = 0;
        else ball.Center = new Point(ball.Center.X, Ground - ball.Radius);
    }

    public void Advance(double dt)
    {
        Time += dt;
        Figures.RemoveAll(f => Time >= f.Started + 28);
        for (int i = 0; i < Balls.Count; i++)
        {
            var ball = Balls[i];
            if (ball.Respawn > 0)
            {
                ball.Respawn = Math.Max(0, ball.Respawn - dt);
                if (ball.Respawn == 0) Respawn(i);
            }
            if (ball.Speed is not double vi) continue;
            // Constant gravity of 670 per second squared with trapezoidal integration: vi = 0 and
            // dt = .1 give vf = 67 and a drop of 3.35.
            double vf = vi + 670 * dt, ny = ball.Center.Y + (vi + vf) * .5 * dt;
            // A target counts when its top (1.5 below the drawn top) lies between the ball's old
            // and new bottom and the two centres are horizontally within max(6, .78 of its
            // radius). Sorting by top Y lets the highest target win.
            var targets = Enumerable.Range(0, Balls.Count)
                .Where(j => { var o = Balls[j]; double l = o.Center.Y - o.Radius + 1.5;
                    // Only loose balls or the current top of the stack can be landed on.
                    return j != i && Held != j && o.Visible && o.Speed == null && (!Stack.Contains(j) || j == Stack.Last())
                        && Math.Abs(ball.Center.X - o.Center.X) <= Math.Max(6, o.Radius * .78)
                        && ball.Bottom <= l + 4.5 && ny + ball.Radius >= l; })
                .OrderBy(j => Balls[j].Center.Y - Balls[j].Radius).ToList();
            if (targets.Count > 0)
            {
                int target = targets[0];
                // A ball sticks only when it is more than .5 smaller than the target, and only
                // onto the current top when a stack exists: 6.5 onto 9 sticks, 9 onto 9 shatters.
                if (ball.Radius < Balls[target].Radius - .5 && (Stack.Count == 0 || Stack.Last() == target))
                {
                    Place(i, target);
                }
                else
                {
                    // Break up on the lower ball and stay gone for a moment.
                    Shatter(i, new Point(ball.Center.X, Balls[target].Center.Y - Balls[target].Radius), 1.2);
                }
            }
            else if (ny + ball.Radius >= Ground) Shatter(i, new Point(ball.Center.X, Ground - ball.Radius * .45), 1.2);
            else { ball.Center = new Point(ball.Center.X, ny); ball.Speed = vf; }
        }
        // A bounce keeps 62% of the horizontal speed and turns 17% of the vertical speed upward.
        foreach (var p in Fragments)
        {
            // Fragments fall with 58% of the balls' gravity.
            p.Velocity = new Vector(p.Velocity.X, p.Velocity.Y + 670 * .58 * dt);
            p.Center += p.Velocity * dt;
            if (p.Center.Y >= Ground - p.Radius)
            {
                p.Center = new Point(p.Center.X, Ground - p.Radius);
                p.Velocity = new Vector(p.Velocity.X * .62, -Math.Abs(p.Velocity.Y) * .17);
            }
            p.Remaining -= dt;
        }
        Fragments.RemoveAll(f => f.Remaining <= 0);
    }

    /// <summary>
    /// The first landing records the target as the base. The new ball is centred on the one below
    /// and overlaps it by 2. At three balls a figure is made at the base's X, with radii listed
    /// from base to top.
    /// </summary>
    private void Place(int i, int target)
    {
        if (Stack.Count == 0) Stack.Add(target);
        var ball = Balls[i];
        var lower = Balls[target];
        ball.Center = new Point(lower.Center.X, lower.Center.Y - lower.Radius + 2 - ball.Radius);
        ball.Speed = null;
        Stack.Add(i);
        if (Stack.Count != 3) return;
        var figure = new SnowFigure(++nextFigure, lower.Center.X, Stack.Select(j => Balls[j].Radius).ToArray(), Time);
        // A new figure replaces any figure within 43 of it, and the oldest is dropped so that at
        // most two remain.
        Figures.RemoveAll(f => Math.Abs(f.X - figure.X) < 43);
        if (Figures.Count >= 2) Figures.RemoveAt(0);
        Figures.Add(figure);
        // Hide the used balls for a while before they appear again.
        foreach (int j in Stack) Balls[j].Respawn = 2.2;
        Stack.Clear();
    }

    // Reusable failure/destruction response: hide, blast small fragments, and
    // appear again only after the requested delay.
    private void Shatter(int i, Point impact, double respawn = 1.2)
    {
        var ball = Balls[i];
        ball.Speed = null;
        ball.Respawn = respawn;
        Burst(impact, ball.Radius);
    }

    /// <summary>
    /// Emits 11 fragments spread from -.5 to +.5 of (113 + 2r) horizontally, e.g. -68.5 for i = 0
    /// and r = 12. Upward speed is 36 + (i*23 % 83), radius is r*(13 + 2*(i%6))/100 but at least
    /// 1.3, and lifetime runs from .59 to .758 s.
    /// </summary>
    private void Burst(Point impact, double radius)
    {
        for (int i = 0; i < 11; i++)
            Fragments.Add(new Fragment
            {
                Center = impact,
                Velocity = new Vector((i / 10.0 - .5) * (113 + radius * 2), -(36 + i * 23 % 83)),
                Radius = Math.Max(1.3, radius * (13 + i % 6 * 2) / 100), Remaining = .59 + i % 5 * .042
            });
    }

    /// <summary>
    /// The home position is tried first, then fixed fractions of the width. A spot must fit on
    /// screen and clear every figure base by base radius + radius + 10 and every other visible ball
    /// by both radii + 5. The winner is a fresh ball with its seed radius, so size gained from
    /// rolling is lost.
    /// </summary>
    private void Respawn(int i)
    {
        double radius = seed[i];
        var candidates = new[] { positions[i], .11, .31, .48, .68, .88, .94 }.Select(u => u * Width).Where(x =>
            x >= radius && x <= Width - radius
            && Figures.All(f => Math.Abs(f.X - x) > f.Radii[0] + radius + 10)
            && Balls.Select((b, j) => (b, j)).All(v => v.j == i || !v.b.Visible || Math.Abs(v.b.Center.X - x) > v.b.Radius + radius + 5)).ToList();
        if (candidates.Count > 0)
        {
            Balls[i] = new SnowBall { Center = new Point(candidates[0], Ground - radius), Radius = radius };
            return;
        }
        Balls[i].Respawn = .42; // Dense mound: retry after a short settling delay.
    }

    /// <summary>
    /// Unknown ids are ignored. Bursts walk up the figure using the same 2-pixel overlap as Place:
    /// radii 12, 9, 6.5 on ground 170 burst at 158, 139 and 125.5.
    /// </summary>
    public void Destroy(int id)
    {
        var figure = Figures.FirstOrDefault(f => f.Id == id);
        if (figure == null) return;
        Figures.Remove(figure);
        double centre = Ground;
        foreach (double radius in figure.Radii)
        {
            Burst(new Point(figure.X, centre - radius), radius);
            centre -= 2 * radius - 2;
        }
    }

    public void Plow(double l, double r)
    {
        // The figures are copied first because Destroy removes from Figures; a figure is hit when
        // the span overlaps its base width.
        foreach (var figure in Figures.Where(f => r >= f.X - f.Radii[0] && l <= f.X + f.Radii[0]).ToList())
            Destroy(figure.Id);
        var affected = Enumerable.Range(0, Balls.Count)
            .Where(i => Balls[i].Visible && Balls[i].Bottom >= Ground - 7 && r >= Balls[i].Center.X - Balls[i].Radius && l <= Balls[i].Center.X + Balls[i].Radius)
            .ToHashSet();
        // If any stacked ball is hit, the whole stack breaks, including raised balls; a held ball
        // is released before it shatters.
        if (Stack.Any(affected.Contains)) { affected.UnionWith(Stack); Stack.Clear(); }
        foreach (int i in affected)
        {
            if (Held == i) Held = null;
            Shatter(i, Balls[i].Center, 2.1);
        }
    }

}

/// <summary>
/// The constants are pixel coordinates inside the image, and Scale maps them to the screen.
/// WidthFor takes 11.5% of the desktop width, kept between 86 and 124: 1000 gives 115 and a scale
/// of about .103.
/// </summary>
public readonly record struct SnowplowPose(double X, double Top, double Scale, double Ground)
{
    // Native image extents and measured wheel/blade anchors of the snowplow
    // image; do not use the generic frame bounding box here.
    public const double ImageWidth = 1115, ImageHeight = 613;
    public const double WheelY = 477;
    public const double WheelRadiusPixels = 128;
    public const double TireContactY = 605;
    public const double BladeContactX = 1105;
    public Rect Sprite => new(X, Top, ImageWidth * Scale, ImageHeight * Scale);
    public double WheelRadius => WheelRadiusPixels * Scale;
    public Point WheelCenter(double imageX) => new(X + imageX * Scale, Top + WheelY * Scale);
    public double BladeX => X + BladeContactX * Scale;
    public double ContactY => Ground + .5;
    public static double WidthFor(double desktopWidth) => Math.Min(124, Math.Max(86, desktopWidth * .115));

    public static SnowplowPose At(double age, double desktopWidth, double ground)
    {
        var width = WidthFor(desktopWidth);
        double scale = width / ImageWidth;
        // Starts fully off the left edge at -width - 81 and moves right at 86 per second; Top puts
        // the tire contact row .5 below the ground, matching ContactY.
        return new SnowplowPose(-width - 81 + age * 86, ground + .5 - TireContactY * scale, scale, ground);
    }
}
