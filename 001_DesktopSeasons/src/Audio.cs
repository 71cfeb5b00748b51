/*
 * Synthesizes ambient season sounds and a thunder rumble as stereo samples, caches them as WAV
 * files in the app's audio data folder, and plays them through two WPF media players. Configure
 * picks or stops the looping track, and it writes the file on a worker task only when the file is
 * missing, then opens it back on the UI dispatcher. A generation counter, raised by every stop,
 * track change and Dispose, lets each pending continuation see that it is stale and skip playback.
 * Lightning plays a one-shot rumble over the rain loop, at most once per second.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Threading.Tasks;

namespace DesktopSeasons;

public sealed class Audio : IDisposable
{
    /// <summary>
    /// The season loop and the thunder rumble use separate players, so a thunder clap never
    /// interrupts the loop.
    /// </summary>
    readonly MediaPlayer player = new(), thunder = new();
    string choice = "Off", active;
    int generation;
    bool wanted;
    /// <summary>
    /// Starts far in the past so the first Lightning call passes the one-second spacing check.
    /// </summary>
    double lastThunder = -100;
    double volume = .32;
    Mode mode;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// The value is clamped to 0..1 and applied to both players, so 1.5 lands as 1 on each.
    /// </summary>
    public double Volume { get => volume; set { volume = Math.Clamp(value, 0, 1); player.Volume = volume; thunder.Volume = volume; } }

    /// <summary>
    /// Rewinding on end turns the single WAV into a loop, but only while sound is wanted; a stop
    /// clears wanted first, so a stopped track stays stopped.
    /// </summary>
    public Audio() => player.MediaEnded += (_, _) =>
    {
        if (wanted) { player.Position = TimeSpan.Zero; player.Play(); }
    };

    public void Configure(Mode m, string c, bool playing)
    {
        mode = m; choice = c;
        // Stopping also clears active, so turning sound back on for the same mode reopens the file
        // instead of hitting the early return below.
        if (!playing || c == "Off")
        {
            wanted = false; generation++; player.Stop(); thunder.Stop(); active = null;
            return;
        }
        wanted = true;
        var key = m.ToString();
        if (active == key) return;
        var ticket = ++generation; active = key; player.Stop();
        var file = Path.Combine(SeasonsApp.Data, "audio", key + ".wav");
        Task.Run(() => { Directory.CreateDirectory(Path.GetDirectoryName(file)!); if (!File.Exists(file)) Write(file, m, false); })
            .ContinueWith(task => Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // This runs on the dispatcher because the players belong to the UI thread; a
                // failed write, a newer Configure or a stop since the task began drops the result.
                if (task.IsFaulted || ticket != generation || !wanted) return;
                player.Open(new Uri(file)); player.Volume = Volume; player.Play();
            }));
    }

    public void Pulse() { }

    public void Lightning()
    {
        if (!wanted || mode != Mode.Rain || choice != "Rain + Thunder" || clock.Elapsed.TotalSeconds - lastThunder < 1) return;
        // The ticket is read, not bumped, so thunder never cancels the season loop, while a later
        // Configure or Dispose still cancels the thunder.
        lastThunder = clock.Elapsed.TotalSeconds; var ticket = generation;
        var file = Path.Combine(SeasonsApp.Data, "audio", "Thunder.wav");
        Task.Run(() => { if (!File.Exists(file)) Write(file, Mode.Rain, true); }).ContinueWith(task =>
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (task.IsFaulted || ticket != generation || !wanted) return;
                thunder.Open(new Uri(file)); thunder.Volume = Volume; thunder.Play();
            }));
    }

    public static (float[] Left, float[] Right) Samples(Mode mode, bool rumble)
    {
        // At 32000 samples per second this gives 8 s of rumble (256000 samples) or 18 s of ambient
        // sound (576000), whose first second is later folded into its tail.
        var count = 32000 * (rumble ? 8 : 18); var left = new float[count]; var right = new float[count];
        // Fixed seeds make each mode's sound the same every time it is generated, so a regenerated
        // cache file matches the old one.
        var seed = rumble ? 733295202679UL : mode == Mode.Rain ? 195114353UL : mode == Mode.Fall ? 262215031UL : mode == Mode.Summer ? 85030743UL : 94377847UL;
        var n1 = new Noise { State = seed };
        var n2 = new Noise { State = rumble ? 733295204761UL : seed + 7936311 };
        double s1 = 0, s2 = 0, band1 = 0, band2 = 0, pulse1 = 0, pulse2 = 0;
        for (var i = 0; i < count; i++)
        {
            var t = i / 32000.0;
            var nl = n1.Next(); var nr = n2.Next();
            if (rumble)
            {
                // One-pole low-pass filters: each sample moves 1.7% toward the new noise value,
                // which leaves a deep rumble.
                s1 += .017 * (nl - s1); s2 += .017 * (nr - s2);
                // Rises with 1 - e^(-3.5t) and decays with e^(-0.59t), and the Min term fades
                // linearly to zero over the last 0.8 s: 0.5 at t = 7.6, 0 at t = 8.
                var env = (1 - Math.Exp(-t * 3.5)) * Math.Exp(-t * .59) * Math.Min(1, (8 - t) / .8);
                var pulse = Math.Sin(t * Math.PI * 2 * 37) * .085 + Math.Sin(t * Math.PI * 2 * 59 + Math.Sin(t * 1.7)) * .035;
                left[i] = (float)((s1 * 0.95 + pulse) * env); right[i] = (float)((s2 * 0.95 + pulse * 0.91) * env);
            }
            else
            {
                // s follows the noise slowly and band follows it faster, so noise minus band keeps
                // only the hiss above band.
                s1 += .0045 * (nl - s1); s2 += .0045 * (nr - s2);
                band1 += .13 * (nl - band1); band2 += .13 * (nr - band2);
                // Slow drift of the level between about .45 and .93.
                var body = .69 + .16 * Math.Sin(t * .47) + .08 * Math.Sin(t * 1.33 + .7);
                if (mode == Mode.Rain)
                {
                    // Rare noise peaks above .9996 add a spike that loses 7% per sample, giving
                    // sparse drop clicks.
                    pulse1 = pulse1 * .93 + (nl > .9996 ? nl * .02 : 0);
                    pulse2 = pulse2 * .93 + (nr > .9996 ? nr * .02 : 0);
                    left[i] = (float)((((nl - band1) * .074 + band1 * .14 + s1 * .54) * body + pulse1));
                    right[i] = (float)((((nr - band2) * .074 + band2 * .14 + s2 * .54) * body + pulse2));
                }
                else if (mode == Mode.Fall)
                {
                    var dust = Math.Pow(Math.Max(0, Math.Sin(t * .83 + Math.Sin(t * .22))), 3.0);
                    left[i] = (float)(s1 * .49 * body + (nl - band1) * (.008 + .022 * dust));
                    right[i] = (float)(s2 * .49 * body + (nr - band2) * (.008 + .022 * dust));
                }
                else if (mode == Mode.Summer)
                {
                    var chirp = Math.Sin(t * Math.PI * 2 * 1883) * Math.Sin(t * 7.7) * .0009;
                    left[i] = (float)(s1 * .38 * body + band1 * .015 + chirp); right[i] = (float)(s2 * .38 * body + band2 * .015 + chirp * .86);
                }
                else
                {
                    left[i] = (float)(s1 * .63 * body + band1 * .008); right[i] = (float)(s2 * .63 * body + band2 * .008);
                }
            }
            // Clamping to ±0.3 keeps the later ×32767 conversion well inside the 16-bit range.
            left[i] = (float)Math.Clamp(left[i], -.3, .3); right[i] = (float)Math.Clamp(right[i], -.3, .3);
        }
        if (!rumble)
        {
            // The last second fades from its own samples into the first second's, and then the
            // first second is dropped. The 17-second result thus ends where its new first sample
            // continues, so the MediaEnded restart loops without a jump.
            for (var i = 0; i < 32000; i++)
            {
                var fade = i / 32000f;
                left[count - 32000 + i] = left[count - 32000 + i] * (1 - fade) + left[i] * fade;
                right[count - 32000 + i] = right[count - 32000 + i] * (1 - fade) + right[i] * fade;
            }
            left = left.Skip(32000).ToArray(); right = right.Skip(32000).ToArray();
        }
        return (left, right);
    }

    struct Noise
    {
        public ulong State;
        /// <summary>
        /// Xorshift step; the low 24 bits, scaled and shifted, give a value from -1 to just above
        /// 1.
        /// </summary>
        public double Next() { State ^= State << 13; State ^= State >> 7; State ^= State << 17; return (State & 0xffffff) / 8388607.0 - 1; }
    }

    static void Write(string file, Mode mode, bool rumble)
    {
        var (left, right) = Samples(mode, rumble);
        // Writing to a temp file and moving it means File.Exists never sees a half-written cache
        // file. Each write has its own temp file, so two tasks making the same mode do not collide.
        var tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var w = new BinaryWriter(File.Create(tmp)))
        {
            // Each stereo frame is two 16-bit samples, or 4 bytes, so 17 s of ambient sound is
            // 544000 frames and 2176000 bytes.
            var data = left.Length * 4;
            w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); w.Write(data + 36);
            // The fmt chunk holds PCM format 1, 2 channels, 32000 Hz, byte rate 128000 = 32000 ×
            // 4, block align 4 and 16 bits.
            w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(32000);
            w.Write(128000); w.Write((short)4); w.Write((short)16); w.Write(System.Text.Encoding.ASCII.GetBytes("data")); w.Write(data);
            for (var i = 0; i < left.Length; i++) { w.Write((short)(left[i] * 32767)); w.Write((short)(right[i] * 32767)); }
        }
        // With overwrite set, the later of two racing writes replaces the other's identical file
        // instead of failing.
        File.Move(tmp, file, true);
    }

    public void Dispose()
    {
        // Raising generation makes any pending file task skip opening a player that is now closed.
        wanted = false; generation++;
        player.Close(); thunder.Close();
    }
}
