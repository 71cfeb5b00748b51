/*
 * Holds plain state for the particle scene: particles, reservoirs that keep a snow height profile
 * across a surface, and records for piles, banks and decorations.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DesktopSeasons;

public sealed class Particle
{
    public double X, Y, Vx, Vy, Size, Rotation, Spin, Phase, SnowMass;
    public int Kind;
    public int Tint;
    public bool Foreground;
    public double Life = double.PositiveInfinity, Opacity = 1;
}
public sealed class Reservoir
{
    public Surface Surface;
    public double Depth;
    public double Tilt;
    public double Disturbance;
    public double Motion;
    public double[] Snow;
    public double LastSpill = -100;
    public double LastMovement = -100;
    /// <summary>
    /// One snow slot per 14 units of width plus one, kept between 3 and 320; a width of 280 gives
    /// 21 slots.
    /// </summary>
    public Reservoir(Surface s) { Surface = s; Snow = new double[Math.Max(3, Math.Min(320, (int)Math.Ceiling(s.Width / 14.0) + 1))]; }
    public double At(double u)
    {
        var scaled = Math.Clamp(u, 0, 1) * (Snow.Length - 1); int a = (int)scaled;
        // Interpolates linearly between the two slots around u.
        return Snow[a] + (Snow[Math.Min(a + 1, Snow.Length - 1)] - Snow[a]) * (scaled - a);
    }

    public void Deposit(double u, double amount, double max)
    {
        int center = (int)Math.Round(Math.Clamp(u, 0, 1) * (Snow.Length - 1));
        double[] weights = [1, .74, .41, .13];
        for (int i = Math.Max(0, center - 3); i <= Math.Min(Snow.Length - 1, center + 3); i++)
        {
            // capacity scales each addition by the room left, so growth slows near max and Min
            // caps it there; with empty slots, max 10 and amount 2, the center gains 2 and its
            // neighbours 1.48, .82 and .26.
            var capacity = Math.Max(0, 1 - Snow[i] / max);
            Snow[i] += Math.Min(Math.Max(0, max - Snow[i]), amount * weights[Math.Abs(i - center)] * capacity);
        }
    }
}

public record Pile(int Id, long Surface, double Unit, double Started, double Width, double Height)
{
    public double Expires => Started + 32;
}
public record Bank(Surface Surface, double[] Depths, double Started);
public record Decoration(long Surface, double Unit, double Started, bool Decorated);
