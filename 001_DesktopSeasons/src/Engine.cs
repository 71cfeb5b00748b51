/*
 * Runs a weather scene over a set of surfaces: ambient particles fall, land on surfaces and fill
 * per-surface reservoirs, which later shed, bank or release what they hold as surfaces move or
 * disappear. A host calls Configure with the size, mode and intensity, UpdateSurfaces whenever the
 * observed surfaces change, and Advance once per frame; Mow, Burst, AddPile and Clear change the
 * scene on demand. Every random value comes from one seeded generator, so the order of calls
 * decides each outcome. Reservoirs, piles and the tree refer to surfaces by id, and Mow treats the
 * reservoir keyed -1 as the floor.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DesktopSeasons;

public sealed class Engine {
    public Mode Mode;
    public bool GrassOnIcons = true;
    public int Intensity = 1;
    public double Width, Height, Time;
    public List<Particle> Particles = new();
    /// <summary>
    /// Keyed by surface id; UpdateSurfaces adds and removes entries to match the visible surfaces.
    /// </summary>
    public Dictionary<long, Reservoir> Reservoirs = new();
    public List<Surface> Surfaces = [];
    public List<Pile> Piles = [];
    public List<Bank> Banks = [];
    public List<Cut> Cuts = [];
    public Decoration? Tree;
    public int TreeCount;
    /// <summary>
    /// Scene times at which the next tree or leaf pile may appear.
    /// </summary>
    double nextTree = 9, nextPile = 2;
    /// <summary>
    /// Fixed seed, so the same call sequence yields the same scene.
    /// </summary>
    ulong randomState = 21989629990UL;
    int nextPileId;
    public readonly SnowmanBuilder Snowmen = new();
    public readonly SceneClock Clock = new();

    /// <summary>
    /// In Summer, icon surfaces collect only when GrassOnIcons is set; in every other mode each
    /// surface collects.
    /// </summary>
    public bool Collects(Surface s) => Mode != Mode.Summer || GrassOnIcons || !s.Icon;

    /// <summary>
    /// A 64-bit linear congruential step; the top 32 bits are divided by 2^32-1, so results lie in
    /// [0, 1] with both ends possible.
    /// </summary>
    public double Random() {
        randomState = randomState * 6364136223846793005UL + 1442695040888963407UL;
        return ((randomState >> 32) & 0xffffffffUL) / 4294967295.0;
    }

    public void Configure(double w, double h, Mode mode, int intensity) {
        // A mode change, or the first call while Width is still 0, wipes all accumulated state; a
        // plain resize keeps it.
        var reset = Mode != mode || Width == 0;
        Width = w;
        Height = h;
        Intensity = intensity;
        if (reset) {
            Mode = mode;
            Time = 0;
            Clock.Reset();
            Reservoirs.Clear();
            Piles.Clear();
            Banks.Clear();
            Cuts.Clear();
            Tree = null;
            nextTree = 9;
            nextPile = 2;
            Snowmen.Reset(w);
            Particles.Clear();
        }
        var density = Mode switch {
            Mode.Winter => 104.0,
            Mode.Rain => new[] { 135, 230, 350 }[intensity],
            Mode.Fall => new[] { 38, 66, 105 }[intensity],
            _ => 0.0
        };
        // Target count of ambient particles (Kind below 2), scaled by screen area. At 1920x1080 in
        // Winter: 2073600*104/1e6 gives 215, inside 30..640, then times 4 at intensity 2 gives
        // 860. In Rain at intensity 1, the 230 density gives 476, clamped to 440.
        var desired = Mode == Mode.Winter
            ? Math.Clamp((int)(w * h * 104.0 / 1_000_000), 30, 640) * new[] { 1, 2, 4 }[intensity]
            : Mode == Mode.Summer ? 0 : Math.Clamp((int)(w * h * density / 1_000_000), 18, 440);
        // Surplus ambient particles are removed from the end of the list, and missing ones are
        // prefilled across the whole height, so a resize changes density at once.
        while (Particles.Count(p => p.Kind < 2) > desired)
            Particles.RemoveAt(Particles.FindLastIndex(p => p.Kind < 2));
        while (Particles.Count(p => p.Kind < 2) < desired)
            Particles.Add(Ambient(true));
        Snowmen.Resize(w);
    }

    /// <summary>
    /// Depth cap per surface: the floor holds the most and icons the least; the last row covers
    /// Summer.
    /// </summary>
    public double MaxDepth(Surface s) => Mode switch {
        Mode.Winter => s.Floor ? 14 : s.Icon ? 3.8 : 11,
        Mode.Rain => s.Floor ? 26 : s.Icon ? 2.3 : 9.5,
        Mode.Fall => s.Floor ? 6 : s.Icon ? 1.5 : 4,
        _ => s.Floor ? 13 : s.Icon ? 2.6 : 6.5
    };

    /// <summary>
    /// Y of the first floor surface, or the full height when there is none.
    /// </summary>
    public double Ground => Surfaces.FirstOrDefault(s => s.Floor)?.Y ?? Height;

    public void UpdateSurfaces(List<Surface> observed, HashSet<long> visible) {
        observed = observed.Where(Collects).ToList();
        // Iterates over a copy, because entries are removed inside the loop.
        foreach (var entry in Reservoirs.ToList()) {
            if (entry.Key == -1) {
                continue;
            }
            if (!visible.Contains(entry.Key) || !Collects(entry.Value.Surface)) {
                // In Winter, a vanished surface with any real snow leaves a Bank holding a copy of
                // its snow profile at the current time; other modes release their contents as
                // particles instead.
                if (Mode == Mode.Winter && entry.Value.Snow.Max() > 0.05) {
                    Banks.Add(new(entry.Value.Surface, (double[])entry.Value.Snow.Clone(), Time));
                } else if (Mode != Mode.Winter) {
                    Release(entry.Value);
                }
                Reservoirs.Remove(entry.Key);
            }
        }
        foreach (var surface in observed) {
            if (!Reservoirs.TryGetValue(surface.Id, out var reservoir)) {
                // New reservoirs start partly filled, at 12% of the cap in Summer and 32%
                // otherwise, and skip the motion checks for this update.
                reservoir = new(surface) { Depth = MaxDepth(surface) * (Mode == Mode.Summer ? 0.12 : 0.32) };
                Reservoirs[surface.Id] = reservoir;
                continue;
            }
            var old = reservoir.Surface;
            var dx = surface.X - old.X;
            var dy = surface.Y - old.Y;
            // Motion adds the distance moved to the change in width. The floor never reacts, and
            // shifts of 0.3 or less are ignored.
            var motion = Math.Sqrt(dx * dx + dy * dy) + Math.Abs(surface.Width - old.Width);
            if (!surface.Floor && motion > 0.3) {
                if (Mode == Mode.Winter) {
                    if (Math.Abs(dx) > 0.3 || Math.Abs(dy) > 3) {
                        // Only a move that starts after 0.6 s at rest drops half the snow into a
                        // bank at the old position, so a continuous drag does not keep halving it.
                        if (Time - reservoir.LastMovement > 0.6) {
                            var spill = reservoir.Snow.Select(v => v * 0.5).ToArray();
                            if (spill.Max() > 0.1)
                                Banks.Add(new(old, spill, Time));
                            for (var i = 0; i < reservoir.Snow.Length; i++) // real window motion lets half the pocket fall
                                reservoir.Snow[i] *= 0.5;
                        }
                    }
                    // Snow samples are spaced about every 14 px, with 3 to 320 samples: a 300 px
                    // surface gets ceil(21.4)+1 = 23. On a width change the profile is resampled
                    // through reservoir.At, across the new count.
                    var count = Math.Clamp((int)Math.Ceiling(surface.Width / 14) + 1, 3, 320);
                    if (count != reservoir.Snow.Length) {
                        reservoir.Snow = Enumerable.Range(0, count)
                            .Select(i => reservoir.At(i / (double)(count - 1))).ToArray();
                    }
                } else if (Mode != Mode.Summer) {
                    reservoir.Motion += motion;
                    // Tilt leans against the horizontal motion and stays within plus or minus 3.5.
                    reservoir.Tilt = Math.Clamp(reservoir.Tilt - dx * 0.11, -3.5, 3.5);
                    reservoir.Disturbance = Math.Min(3.5, reservoir.Disturbance + motion * 0.1);
                    // A spill needs enough accumulated motion, 85 ms since the last spill and a
                    // reservoir that is not nearly empty. Particles leave from the trailing edge:
                    // moving right spills from the left edge, heading left. With motion 10 and
                    // depth 4, the spread width is 10 and the count is (int)(7+4) = 11.
                    if (reservoir.Motion > 4 && Time - reservoir.LastSpill > .085 && reservoir.Depth > .35) {
                        var direction = dx >= 0 ? -1.0 : 1.0;
                        Shed(old, direction < 0 ? old.X : old.End,
                            Math.Min(32, Math.Max(7, reservoir.Motion)), reservoir.Depth,
                            Math.Min(20, Math.Max(4, (int)(reservoir.Motion * .7 + reservoir.Depth))), direction);
                        reservoir.Depth *= Mode == Mode.Rain ? 0.94 : 0.91;
                        reservoir.LastSpill = Time;
                        reservoir.Motion = 0;
                    }
                }
            }
            if (motion > 0.3)
                reservoir.LastMovement = Time;
            reservoir.Surface = surface;
        }
        Surfaces = observed;
        // Piles and the tree on surfaces that are no longer visible are dropped, and a tree that
        // disappears delays the next tree by 4 s.
        Piles.RemoveAll(p => !visible.Contains(p.Surface));
        if (Tree is not null && !visible.Contains(Tree.Surface)) {
            Tree = null;
            nextTree = Time + 4;
        }
    }

    /// <summary>
    /// With prefill set, particles are scattered over the whole height; otherwise they spawn just
    /// above the top edge. In Winter one value v sets speed, size, mass and opacity together, and
    /// only flakes with v above 0.8 are foreground.
    /// </summary>
    Particle Ambient(bool prefill) {
        var x = Random() * Width;
        var y = prefill ? Random() * Height : -8 - Random() * 25;
        var v = Mode == Mode.Rain || Mode == Mode.Winter ? Random() : 0;
        if (Mode == Mode.Winter) {
            var scale = Random();
            var phase = Random() * Math.PI * 2;
            var mass = Random();
            return new() {
                X = x, Y = prefill ? y : -18 - Random() * 24,
                Vy = 24 + v * 53 + scale * 15, Phase = phase,
                Size = .85 + v * v * 2.8 + mass * .55,
                SnowMass = .5 + (3 + v * v * 10 + mass * 1.4) * .105,
                Opacity = .25 + v * .43, Foreground = v > .8,
                Kind = 0, Tint = (int)(Random() * 6)
            };
        }
        if (Mode == Mode.Rain)
            return new() { X = x, Y = y, Vx = -18 - v * 24, Vy = 240 + v * 270,
                Size = 3 + v * 6, Phase = Random() * 6.28, Kind = 0 };
        return new() {
            X = x, Y = y, Vx = 3 + Random() * 12, Vy = 13 + Random() * 19,
            Size = 1.2 + Random() * 1.7, Rotation = Random() * 6.28,
            Spin = (Random() - .5) * 4, Tint = (int)(Random() * 5) % 5,
            Phase = Random() * 6.28, Kind = 1
        };
    }

    public void Advance(double dt) {
        // Capping the step at 80 ms keeps a stalled frame from moving particles through surfaces
        // in one jump.
        dt = Math.Clamp(dt, 0, .08);
        Time += dt;
        Clock.Advance(dt);
        Snowmen.Advance(dt);
        foreach (var r in Reservoirs.Values) {
            if (Mode == Mode.Winter && r.Surface.Exposed.Count > 0) {
                var max = MaxDepth(r.Surface);
                // Winter growth per second, chosen by intensity. The factor 1 - snow/max slows
                // filling as a sample nears the cap, so with cap 14 a sample at 7 grows at half
                // rate. Only samples whose x lies on the surface's exposed part grow.
                var rate = (r.Surface.Floor ? new[] { .035, .055, .08 } : new[] { .012, .02, .03 })[Intensity] * dt;
                for (var i = 0; i < r.Snow.Length; i++) {
                    var x = r.Surface.X + r.Surface.Width * i / (r.Snow.Length - 1);
                    if (r.Surface.Contains(x))
                        r.Snow[i] = Math.Min(max, r.Snow[i] + rate * Math.Max(0, 1 - r.Snow[i] / max));
                }
            }
            if (Mode != Mode.Winter)
                r.Depth = Math.Min(MaxDepth(r.Surface), r.Depth + (Mode == Mode.Rain ? .52 : Mode == Mode.Summer ? .15 : .09) * dt);
            // Exponential decay: tilt halves in about 0.29 s and disturbance in about 0.39 s.
            r.Tilt *= Math.Exp(-dt * 2.4);
            r.Disturbance *= Math.Exp(-dt * 1.8);
        }
        // Sorted top first, so a particle lands on the highest surface it crossed this frame.
        var ordered = Surfaces.OrderBy(s => s.Y).ToList();
        for (var index = 0; index < Particles.Count; index++) {
            var p = Particles[index];
            var previous = p.Y;
            if (p.Kind < 2) {
                if (Mode == Mode.Winter) {
                    // A slowly drifting base wind from about -3.5 to 11.5 px/s; each flake adds
                    // its own phase-shifted sway.
                    var wind = 4 + Math.Sin(Time * .23) * 6 + Math.Sin(Time * .71) * 1.5;
                    p.X += (wind + Math.Sin(Time * .67 + p.Phase) * (1.4 + p.Size * .65) +
                            Math.Cos(Time * .31 + p.Phase * 2) * 1.3) * dt *
                        (Intensity == 0 ? 1 : Intensity == 1 ? 1.15 : 1.4);
                    p.Y += p.Vy * dt * (Intensity == 0 ? 1 : Intensity == 1 ? 1.12 : 1.28);
                } else if (p.Kind == 0) {
                    p.X += p.Vx * dt; p.Y += p.Vy * dt;
                } else {
                    p.X += (p.Vx + Math.Sin(Time * 1.4 + p.Phase) * 14) * dt;
                    p.Y += (p.Vy + Math.Cos(Time * 1.7 + p.Phase) * 3) * dt;
                    p.Rotation += p.Spin * dt;
                }
                // Every Winter flake is tested. In other modes, foreground particles and every
                // fifth index pass through surfaces without landing.
                if (Mode == Mode.Winter || (!p.Foreground && index % 5 != 0)) {
                    // A hit means the particle crossed the surface's height at its x during this
                    // step. On a non-floor surface in Winter only background flakes stick, and
                    // each of them passes a 68% random check. Random is drawn only for surfaces
                    // that pass the earlier tests.
                    var hit = ordered.FirstOrDefault(s => previous < s.HeightAt(p.X) &&
                        p.Y >= s.HeightAt(p.X) && s.Contains(p.X) &&
                        (Mode != Mode.Winter || s.Floor || (!p.Foreground && Random() < .68)));
                    if (hit is not null && Reservoirs.TryGetValue(hit.Id, out var reservoir)) {
                        if (Mode == Mode.Winter)
                            reservoir.Deposit((p.X - hit.X) / hit.Width,
                                p.SnowMass > 0 ? p.SnowMass : .5 + p.Size * .105,
                                MaxDepth(hit));
                        else {
                            reservoir.Depth = Math.Min(MaxDepth(hit), reservoir.Depth + (Mode == Mode.Rain ? .025 : .012));
                            reservoir.Disturbance = Math.Min(2.5, reservoir.Disturbance + .15);
                        }
                        // A landed particle is replaced by a fresh one above the top, which keeps
                        // the ambient count constant.
                        Particles[index] = Ambient(false);
                        continue;
                    }
                }
                if (p.Y > Height + 12) Particles[index] = Ambient(false);
                else {
                    // Wrapping uses a margin of 20 px and re-enters 8 px inside the far side, so a
                    // particle does not bounce between the edges.
                    if (p.X < -20) p.X = Width + 8;
                    if (p.X > Width + 20) p.X = -8;
                }
            } else {
                // Short-lived particles: Kind 2 falls under heavy gravity and loses horizontal
                // speed, while others fall slowly, sway and spin. Kind 3 also gets a fast wobble.
                p.Vy += (p.Kind == 2 ? 510 : 94) * dt;
                if (p.Kind == 2) p.Vx *= Math.Exp(-dt * .6);
                else {
                    p.Vx += Math.Cos(Time * 3.2 + p.Phase) * 25 * dt;
                    p.Rotation += p.Spin * dt;
                }
                p.X += (p.Vx + (p.Kind == 3 ? Math.Sin(Time * 5 + p.Phase) * 17 : 0)) * dt;
                p.Y += p.Vy * dt;
                p.Life -= dt;
            }
        }
        Particles.RemoveAll(p => p.Kind >= 2 && (p.Life <= 0 || p.Y > Height + 10));
        // Short-lived particles are capped at 600 above the ambient count; in Summer the whole
        // list is capped at 600.
        var ambient = Mode == Mode.Summer ? 0 : Particles.Count(p => p.Kind < 2);
        if (Particles.Count > ambient + 600)
            Particles.RemoveRange(ambient + 600, Particles.Count - ambient - 600);
        // Banks last 1.26 s and cuts last 100 s; piles carry their own expiry time.
        Banks.RemoveAll(b => Time - b.Started >= 1.26);
        Piles.RemoveAll(p => p.Expires <= Time);
        Cuts.RemoveAll(c => Time - c.Started > 100);
        if (Mode == Mode.Fall && Time >= nextPile && Piles.Count < 4)
            AddPile();
        if (Mode == Mode.Winter) {
            if (Tree is not null && Time > Tree.Started + 28) {
                Tree = null;
                nextTree = Time + 4;
            }
            if (Tree is null && Time >= nextTree) {
                // On four of every eight trees, floor surfaces are tried first. A tree needs a
                // wide non-icon, non-circle surface with a peak snow of at least 2.15 and an
                // exposed run of at least 78 px. It is placed 26% of the way along that run.
                foreach (var s in (new[] { 0, 2, 3, 5 }.Contains(TreeCount % 8) ? Surfaces.OrderByDescending(s => s.Floor).ToList() : Surfaces)
                    .Where(s => !s.Circle && !s.Icon && s.Y > 88 && s.Width >= 156)) {
                    if (!Reservoirs.TryGetValue(s.Id, out var reservoir) || reservoir.Snow.Max() < 2.15) continue;
                    var ex = s.Exposed.OrderByDescending(e => e.End - e.Start).FirstOrDefault(e => e.End - e.Start >= 78);
                    if (ex.End - ex.Start < 78) continue;
                    var by = ex.Start + (ex.End - ex.Start) * .26;
                    // The last argument is false on every fourth tree.
                    Tree = new(s.Id, (by - s.X) / s.Width, Time, TreeCount++ % 4 != 3);
                    break;
                }
            }
        }
        Clock.Mow(this);
    }

    public void AddPile() {
        if (Mode != Mode.Fall || Piles.Count >= 4) return;
        // The next attempt is pushed 7 s ahead even when this one places nothing.
        nextPile = Time + 7;
        var candidates = Surfaces.Where(s => (s.Floor || !Piles.Any(p => p.Surface == s.Id)) &&
            s.Exposed.Any(e => e.End - e.Start > 110)).ToList();
        if (candidates.Count == 0) return;
        var floor = candidates.FirstOrDefault(s => s.Floor);
        var others = candidates.Where(s => !s.Floor).ToList();
        // Even ids go to the floor when it qualifies, and odd ids cycle through the other
        // candidates. The id advances only on success, so a rejected spot is tried again later.
        var target = nextPileId % 2 == 0 && floor is not null ? floor
            : others.Count > 0 ? others[nextPileId % others.Count] : candidates[0];
        var unit = target.Floor
            ? (new[] { .63, .82, .45, .72 })[nextPileId % 4]
            : .57;
        var x = target.X + unit * target.Width;
        // A pile needs 30 px of surface on each side and at least 95 px of distance from any other
        // pile on the same surface.
        if (!target.Contains(x - 30) || !target.Contains(x + 30) ||
            Piles.Any(p => p.Surface == target.Id && Math.Abs(p.Unit - unit) * target.Width < 95))
            return;
        Piles.Add(new(nextPileId++, target.Id, unit, Time, 53 + Random() * 13, 19 + Random() * 7));
    }

    public void Burst(int id) {
        if (Mode != Mode.Fall) return;
        var pile = Piles.FirstOrDefault(p => p.Id == id);
        if (pile is null || !Reservoirs.TryGetValue(pile.Surface, out var reservoir)) return;
        var x = reservoir.Surface.X + pile.Unit * reservoir.Surface.Width;
        // Leaves start at most 3 px above the surface, spread over the pile's footprint. Every
        // leaf moves upward at first, because Vy is always below -25.
        var y = reservoir.Surface.Y - Math.Min(3, reservoir.Depth);
        for (var i = 0; i < 68; i++) {
            var a = Random() * Math.PI * 2;
            var speed = 35 + Random() * 150;
            Particles.Add(new() {
                X = x + (Random() - .5) * pile.Width, Y = y - Random() * pile.Height,
                Vx = Math.Cos(a) * speed, Vy = -25 - Math.Abs(Math.Sin(a) * speed),
                Size = 2 + Random() * 2, Rotation = Random() * 6.28,
                Spin = (Random() - .5) * 15, Life = 1.5 + Random() * 1.7, Kind = 3,
                Tint = (int)(Random() * 5) % 5, Phase = Random() * 6.28
            });
        }
        Piles.Remove(pile);
        // A burst delays the next pile by at least 6 s.
        nextPile = Math.Max(nextPile, Time + 6);
    }

    void Release(Reservoir r) {
        if (Mode is not (Mode.Rain or Mode.Fall) || r.Depth <= .2) return;
        // About one particle every 5 px in Rain or every 7 px in Fall, from 14 to 160: a 400 px
        // surface in Rain sheds 80. Each particle falls with no sideways push.
        var count = Math.Min(160, Math.Max(14, (int)(r.Surface.Width / (Mode == Mode.Rain ? 5 : 7))));
        for (var i = 0; i < count; i++) {
            var x = r.Surface.X + r.Surface.Width * i / Math.Max(1, count - 1);
            if (r.Surface.Contains(x))
                Shed(r.Surface, x, 4, r.Depth, 1, 0);
        }
    }

    void Shed(Surface s, double x, double width, double depth, int count, double direction) {
        if (Mode is not (Mode.Rain or Mode.Fall)) return;
        for (var i = 0; i < count; i++)
            Particles.Add(new() {
                X = Math.Clamp(x + (Random() - .5) * width, s.X, s.End),
                Y = s.Y - Random() * depth,
                Vx = direction * (12 + Random() * 40), Vy = -8 + Random() * 25,
                Size = Mode == Mode.Rain ? 1 + Random() * 2 : 1.5 + Random() * 2.5,
                Rotation = Random() * 6.28, Spin = (Random() - .5) * 8,
                Life = 1.3 + Random() * .7, Kind = Mode == Mode.Rain ? 2 : 3,
                Tint = (int)(Random() * 5) % 5, Phase = Random() * 6.28
            });
    }

    public void Mow(double left, double right) {
        if (Mode == Mode.Rain) return;
        // A cut made within 0.2 s of the previous one, touching or overlapping it while the
        // previous one is still under 16 px wide, extends that cut. For example, 100..110 followed
        // by 108..120 becomes 100..120. Only the newest 500 cuts are kept.
        if (Cuts.Count > 0 && Time - Cuts[^1].Started < .2 && left <= Cuts[^1].Right + 1 &&
            right >= Cuts[^1].Left && Cuts[^1].Right - Cuts[^1].Left < 16)
            Cuts[^1] = Cuts[^1] with { Left = Math.Min(left, Cuts[^1].Left), Right = Math.Max(right, Cuts[^1].Right) };
        else
            Cuts.Add(new(left, right, Time));
        if (Cuts.Count > 500) Cuts.RemoveRange(0, Cuts.Count - 500);
        // Only floor piles (surface -1) whose position falls in the span burst; the list is copied
        // because Burst removes piles.
        foreach (var pile in Piles.Where(p => p.Surface == -1 && left <= p.Unit * Width && right >= p.Unit * Width).ToList())
            Burst(pile.Id);
        if (Mode == Mode.Winter && Reservoirs.TryGetValue(-1, out var floor)) {
            for (var i = 0; i < floor.Snow.Length; i++) {
                // Sample positions are measured from 0 across the floor width, and snow in the
                // span is cut down to at most 0.45.
                var x = i * floor.Surface.Width / (floor.Snow.Length - 1);
                if (x >= left && x <= right) floor.Snow[i] = Math.Min(.45, floor.Snow[i]);
            }
            // A floor tree within 15 px of the span is removed and the next tree waits 4 s.
            if (Tree?.Surface == -1 && Tree.Unit * Width >= left - 15 && Tree.Unit * Width <= right + 15) {
                Tree = null;
                nextTree = Time + 4;
            }
            Snowmen.Plow(left, right);
        }
    }

    /// <summary>
    /// Empties the reservoirs but keeps them, so surface tracking continues; the next tree waits 8
    /// s.
    /// </summary>
    public void Clear() {
        foreach (var r in Reservoirs.Values) {
            r.Depth = 0;
            Array.Clear(r.Snow);
        }
        Piles.Clear();
        Banks.Clear();
        Cuts.Clear();
        Tree = null;
        nextTree = Time + 8;
    }
}
