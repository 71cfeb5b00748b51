/*
 * Paints the small pixel-art props of the seasonal scenes into a WPF DrawingContext using Art's
 * box, line, shape, body and leaf primitives. Most props push a translation to a rounded origin so
 * they can draw in local coordinates, and every push is popped before the method returns. Kite and
 * Club instead draw in the caller's coordinates. Animated props turn a time value t into sways,
 * looping swings and particle phases, while Patio caches finished frozen drawings per size and
 * snow state.
 */
using System.Windows;
using System.Windows.Media;
using static DesktopSeasons.Art;

namespace DesktopSeasons;

public static class Props {
  const uint ink = 0x304047;
  static void B(DrawingContext c, double x, double y, double w, double h, uint rgb) => Box(c, x, y, w, h, rgb);
  static void L(DrawingContext c, double x, double y, double xx, double yy, uint rgb) => PixelLine(c, x, y, xx, yy, rgb);
  /// <summary>
  /// Reads the flat list as x,y pairs, so (4,67, 21,46, 41,67) is a triangle; an odd trailing value
  /// is ignored.
  /// </summary>
  static void Poly(DrawingContext c, uint rgb, params double[] xy) => Shape(c, Enumerable.Range(0, xy.Length / 2).Select(i => new Point(xy[i * 2], xy[i * 2 + 1])), rgb, 1);
  /// <summary>
  /// Frozen patio drawings, keyed by formatted size and snow flag, reused across calls.
  /// </summary>
  static readonly Dictionary<string, DrawingGroup> patios = [];

  /// <summary>
  /// Fills an ellipse as one horizontal run per row from -ry to ry. Dividing by ry+1 instead of ry
  /// keeps the end rows from narrowing to a single pixel. For rx 5 and ry 6, the middle row is 11
  /// wide and the end rows are 5 wide.
  /// </summary>
  static void Oval(DrawingContext c, double x, double y, int rx, int ry, uint rgb) {
    for (var row = -ry; row <= ry; row++) {
      var v = (double)row / (ry + 1);
      var half = (int)Math.Floor(rx * Math.Sqrt(Math.Max(0, 1 - v * v)));
      B(c, x - half, y + row, half * 2 + 1, 1, rgb);
    }
  }

  /// <summary>
  /// Draws a light frame one unit outside the glass, a highlight stripe, cross bars at half width
  /// and half height, and a sill two units wider on each side just below.
  /// </summary>
  static void Win(DrawingContext c, double x, double y, double w, double h) {
    B(c, x - 1, y - 1, w + 2, h + 2, 0xF1D99F);
    B(c, x, y, w, h, 0x344F5D);
    B(c, x + 1, y + 1, w - 2, h - 2, 0x7CA7AC);
    B(c, x + 2, y + 1, 1, h - 2, 0xC1D5CA);
    B(c, x + w / 2, y, 1, h, 0xE6CF9D);
    B(c, x, y + h / 2, w, 1, 0xE6CF9D);
    B(c, x - 2, y + h, w + 4, 2, 0xCBA977);
  }

  public static void Patio(DrawingContext c, double x, double standingY, double width, double height, bool snowy) {
    // Sizes are formatted to two decimals, so widths such as 120.001 and 120.004 share one cached
    // drawing.
    var key = $"{width:F2}:{height:F2}:{snowy}";
    if (!patios.TryGetValue(key, out var drawing)) {
      drawing = new DrawingGroup();
      using (var g = drawing.Open()) {
        var top = (uint)(snowy ? 0xAEB8B9 : 0xB6AB94);
        var edge = (uint)(snowy ? 0x718087 : 0x8B8070);
        var shadow = (uint)(snowy ? 0x56666D : 0x73695B);
        // The top surface is a trapezoid from y -3 to 3, inset 4 at its upper corners, so
        // standingY marks its middle and the front face starts at 3.
        Poly(g, top, 4, -3, width - 4, -3, width, 3, 0, 3);
        B(g, 1, 3, width - 2, Math.Max(1, height - 4), edge);
        B(g, 2, height - 2, width - 4, 1, shadow);
        B(g, 2, 3, width - 4, 1, snowy ? 0xC3CCCEu : 0xD0C5ADu);
        // Seams repeat every 31 units starting at 17 while they stay below width - 8, so a width
        // of 100 gives seams at 17, 48 and 79.
        for (var seam = 17.0; seam < width - 8; seam += 31) {
          L(g, seam, -2, seam + 3, 2, shadow);
          B(g, seam + 13, 5, 1, Math.Max(1, height - 8), shadow);
        }
        // Board marks repeat every 42 units and are cut short near the right edge: at width 100
        // the mark at 89 is min(22, 7) = 7 long.
        for (var board = 5.0; board < width - 10; board += 42) {
          B(g, board, 5, Math.Min(22, width - board - 4), 1, snowy ? 0x8F9C9Fu : 0xA49883u);
        }
        B(g, width * 0.46, height - 2, 32, 2, snowy ? 0x95A3A8u : 0xA69A83u);
        if (snowy) {
          for (var drift = 5.0; drift < width - 8; drift += 19) {
            B(g, drift, -4, Math.Min(14, width - drift - 5), 1, 0xF0F7F7u);
          }
        }
      }
      // Freezing makes the cached drawing read-only so every later call can reuse it.
      drawing.Freeze();
      patios[key] = drawing;
    }
    // Only the placement changes per call: the cached shape is drawn at the rounded x and
    // standingY.
    c.PushTransform(new TranslateTransform(Math.Round(x), Math.Round(standingY)));
    c.DrawDrawing(drawing);
    c.Pop();
  }

  public static void House(DrawingContext c, Rect r, double balloons) {
    c.PushTransform(new TranslateTransform(Math.Round(r.X), Math.Round(r.Y)));
    // Everything below is in half-size units, so each unit box becomes a 2×2 pixel block.
    c.PushTransform(new ScaleTransform(2, 2));
    // balloons is clamped to 0..1 and used as the balloon cluster's opacity; at 0 the cluster is
    // skipped entirely.
    var lifted = Math.Clamp(balloons, 0, 1);
    if (lifted > 0) {
      c.PushOpacity(lifted);
      (double X, double Y, int RX, int RY, uint Highlight, uint Body)[] card = [
        (21, 9, 5, 6, 0xD95F62, 0xA94655), (33, 7, 5, 6, 0xE5B64F, 0xB58B39),
        (43, 11, 5, 6, 0x7BB0C0, 0x548B9D), (12, 18, 5, 6, 0xB48AB7, 0x866391),
        (51, 21, 5, 6, 0xE38A60, 0xB4664C), (25, 19, 6, 7, 0x80B69B, 0x588F79),
        (38, 19, 6, 7, 0xDF7797, 0xAD5478), (17, 29, 5, 6, 0xE6BC57, 0xB38C3D),
        (46, 31, 5, 6, 0x9C99CA, 0x7272A5), (30, 30, 6, 7, 0x78ADC8, 0x4F809D),
        (36, 38, 4, 5, 0xD97B68, 0xAD5D53)
      ];
      // Eight of the eleven balloons get a string from the bottom of their oval to the shared
      // point (31, 46).
      foreach (var i in new[] { 0, 2, 3, 4, 7, 8, 9, 10 }) {
        L(c, card[i].X, card[i].Y + card[i].RY, 31, 46, 0xC3BCA0);
      }
      foreach (var a in card) {
        // Each balloon is a body oval, then a highlight oval shifted up-left with radii one
        // smaller, a small glint, and a knot pixel under it.
        Oval(c, a.X, a.Y, a.RX, a.RY, a.Body);
        Oval(c, a.X - 1, a.Y - 1, a.RX - 1, a.RY - 1, a.Highlight);
        B(c, a.X - a.RX + 2, a.Y - a.RY + 2, 1, 2, 0xF4DCC2);
        B(c, a.X, a.Y + a.RY, 1, 1, a.Body);
      }
      // Ends the opacity layer only; the two transforms are popped at the end of the method.
      c.Pop();
    }
    B(c, 10, 65, 45, 28, ink);
    B(c, 11, 65, 31, 27, 0xD6B45B);
    B(c, 42, 65, 12, 27, 0x6D9992);
    for (var y = 68.0; y <= 90; y += 4) {
      B(c, 11, y, 31, 1, 0xB18D46);
      B(c, 42, y, 12, 1, 0x527E7A);
    }
    Poly(c, ink, 4, 67, 21, 46, 41, 67);
    Poly(c, 0x58606B, 7, 65, 21, 49, 37, 65);
    Poly(c, ink, 28, 67, 46, 50, 61, 67);
    Poly(c, 0x6B6371, 31, 65, 46, 53, 57, 65);
    // Row r lays r+1 tiles 4 units apart, starting two units further left on each row; row 2
    // places tiles at x 17, 21 and 25 on y 60.
    for (var row = 0; row < 5; row++) {
      for (var x = 0; x <= row; x++) {
        B(c, 21 - row * 2 + x * 4, 54 + row * 3, 3, 1, 0x93908C);
      }
    }
    L(c, 6, 67, 21, 49, 0xE9D09D);
    L(c, 21, 49, 39, 67, 0xD7B47F);
    L(c, 30, 67, 46, 53, 0xE9D09D);
    L(c, 46, 53, 59, 67, 0xD7B47F);
    B(c, 27, 46, 5, 13, 0x995F4D);
    B(c, 26, 45, 7, 2, 0xBD8B68);
    for (var y = 49.0; y <= 56; y += 3) {
      B(c, 28, y, 4, 1, 0xD0A080);
    }
    Win(c, 19, 57, 5, 6);
    Win(c, 44, 62, 5, 6);
    Win(c, 32, 76, 7, 9);
    Win(c, 45, 76, 5, 9);
    B(c, 17, 76, 8, 16, 0x714A45);
    B(c, 18, 77, 6, 14, 0xA26050);
    B(c, 22, 84, 1, 1, 0xE5C47E);
    B(c, 9, 74, 21, 2, 0xB38C65);
    B(c, 10, 74, 19, 1, 0xF0D7AA);
    foreach (var x in new[] { 11.0, 28 }) {
      B(c, x, 76, 2, 16, 0xDEC799);
      B(c, x, 76, 1, 16, 0xF1DEB7);
    }
    B(c, 8, 91, 47, 3, 0x735E52);
    B(c, 8, 91, 47, 1, 0xD1BA98);
    B(c, 16, 94, 13, 2, 0xA28F73);
    B(c, 14, 96, 17, 1, 0xD4C3A0);
    B(c, 31, 86, 9, 3, 0x8B5C50);
    for (var i = 0; i < 4; i++) {
      B(c, 31 + i * 2, 85 - i % 2, 2, 2, (uint)(i % 2 == 0 ? 0xB87573 : 0x718F62));
    }
    // These two pops undo the scale and then the translation pushed at the start.
    c.Pop();
    c.Pop();
  }

  public static void Rake(DrawingContext c, double x, double y, double t) {
    c.PushTransform(new TranslateTransform(Math.Round(x), Math.Round(y)));
    // sin(2t)·3 is truncated to an int, so the lower end and tines shift between -3 and 3 while
    // the top of the handle stays put.
    var sway = (int)(Math.Sin(t * 2) * 3);
    L(c, -3, -14, 8 + sway, 12, 0x9B794D);
    L(c, -2, -14, 9 + sway, 12, 0xC4A46B);
    B(c, 3 + sway, 11, 14, 2, ink);
    B(c, 4 + sway, 11, 12, 1, 0x9BA99A);
    for (var i = 0; i < 6; i++) {
      B(c, 3 + sway + i * 2, 13, 1, 3, 0x63787A);
    }
    c.Pop();
  }

  public static void Kite(DrawingContext c, double x, double y, double t) {
    // The kite floats around (x - 17, y - 53) by up to 9 sideways and 4 vertically, rounded to
    // whole pixels. Its string runs from (x, y) through a bend 10 left and 22 up to the kite's
    // bottom.
    var cardX = Math.Round(x - 17 + Math.Sin(t * 0.7) * 9);
    var cardY = Math.Round(y - 53 + Math.Cos(t * 0.8) * 4);
    L(c, x, y, x - 10, y - 22, 0xAFC2B3);
    L(c, x - 10, y - 22, cardX, cardY + 11, 0xAFC2B3);
    Poly(c, ink, cardX, cardY - 10, cardX + 8, cardY, cardX, cardY + 13, cardX - 8, cardY);
    Poly(c, 0xD99B3F, cardX, cardY - 8, cardX + 6, cardY, cardX, cardY + 10, cardX - 6, cardY);
    Poly(c, 0xB75D3F, cardX, cardY - 8, cardX, cardY + 10, cardX - 6, cardY);
    B(c, cardX, cardY - 7, 1, 17, 0xEFD497);
    L(c, cardX, cardY + 12, cardX + 3, cardY + 23, 0xC7C6A6);
    // Three tail pieces step down by 4 each and alternate 3 units sideways and between two
    // colours.
    for (var i = 0; i < 3; i++) {
      B(c, cardX + i % 2 * 3 - 1, cardY + 14 + i * 4, 3, 2, (uint)(i % 2 == 0 ? 0x9F5B43 : 0xE8BA5A));
    }
  }

  public static void Club(DrawingContext c, double x, double y, double dir, double t) {
    // Each 5.1-unit cycle starts with a 1.05-unit swing in which phase follows a half sine peaking
    // at 17, then stays 0. The head rises by phase and pulls in toward x by phase·0.35. At rest it
    // sits at (x + 13·dir, y + 11).
    var cycle = t % 5.1;
    var phase = cycle < 1.05 ? Math.Sin(cycle / 1.05 * Math.PI) * 17 : 0;
    var hx = x + dir * (13 - phase * 0.35);
    var hy = y + 11 - phase;
    L(c, x, y, hx, hy, 0x8FA9AD);
    // For a negative dir the 4-wide head is shifted 3 left so it sits on the shaft's far side.
    B(c, hx + (dir < 0 ? -3 : 0), hy, 4, 2, 0xC3D4CE);
  }

  public static void Flamingo(DrawingContext c, double x, double y) {
    c.PushTransform(new TranslateTransform(Math.Round(x), Math.Round(y)));
    B(c, -3, -16, 1, 15, 0xBA8E75);
    B(c, 3, -16, 1, 15, 0xD2AA87);
    B(c, -5, -1, 4, 1, 0x785F54);
    B(c, 2, -1, 4, 1, 0x785F54);
    Oval(c, 0, -20, 8, 5, 0xAF6175);
    Oval(c, -1, -21, 7, 4, 0xD98D9C);
    Poly(c, 0xC9768C, -6, -23, 5, -22, 2, -17, -4, -18);
    L(c, -4, -22, 2, -21, 0xEDB4B4);
    // Neck path: each of its four segments is drawn at three horizontal offsets to make the neck
    // three pixels thick.
    Point[] points = [new(5, -21), new(2, -26), new(-3, -29), new(-3, -33), new(0, -36)];
    for (var i = 0; i < 4; i++) {
      foreach (var off in new[] { -1.0, 0, 1 }) {
        L(c, points[i].X + off, points[i].Y, points[i + 1].X + off, points[i + 1].Y, 0xD98D9C);
      }
    }
    Oval(c, 1, -35, 3, 3, 0xE3A5AE);
    B(c, 2, -36, 1, 1, ink);
    B(c, 4, -35, 3, 2, 0xF0D8AB);
    B(c, 6, -34, 2, 3, ink);
    B(c, -9, -22, 3, 1, 0xD98D9C);
    c.Pop();
  }

  public static void Sprinkler(DrawingContext c, double x, double y, double t) {
    c.PushTransform(new TranslateTransform(Math.Round(x), Math.Round(y)));
    B(c, -9, -3, 18, 2, ink);
    B(c, -7, -4, 14, 2, 0x74958A);
    B(c, -6, -4, 12, 1, 0xADC0A2);
    B(c, -2, -10, 3, 7, 0x997A4C);
    B(c, -1, -10, 1, 6, 0xD5B97D);
    B(c, -4, -11, 7, 2, 0xA8B9AB);
    B(c, -3, -12, 5, 1, 0xD6D7B5);
    // sweep swings the spray ±0.72 rad around straight up, and seven streams fan out 0.1 rad apart
    // around it.
    var sweep = Math.Sin(t * 0.75) * 0.72;
    for (var fan = 0; fan < 7; fan++) {
      var angle = -Math.PI / 2 + sweep + (fan - 3) * 0.1;
      for (var i = 0; i < 5; i++) {
        // Each stream has five drops spaced 0.2 apart in a looping 0..1 phase that gives how far
        // along its flight each drop is.
        var phase = (t * 0.72 + i * 0.2 + fan * 0.017) % 1;
        var initial = Math.Sin(angle) * 68;
        // horizon is the positive root of 68f² + initial·f - 11 = 0, the flight time at which py
        // returns to 0. Straight up, initial is -68 and horizon is about 1.14, and the drop peaks
        // near y -28 at f 0.5.
        var horizon = (-initial + Math.Sqrt(initial * initial + 4 * 34 * 22)) / (4 * 34);
        var fall = phase * horizon;
        var px = Math.Cos(angle) * 66 * fall;
        var py = -11 + initial * fall + 2 * 34 * fall * fall;
        // Drops fade from 0.85 to 0.45 opacity over their flight. Streams 0, 3 and 6 draw 2-pixel
        // drops, and colours alternate by stream.
        c.DrawRectangle(Art.Color((uint)(fan % 2 == 0 ? 0xC5E9E7 : 0x81BCCB), 0.45 + (1 - phase) * 0.4), null,
          new Rect(Math.Round(px), Math.Round(py), 1, fan % 3 == 0 ? 2 : 1));
      }
    }
    c.Pop();
  }

  public static void Mower(DrawingContext c, double x, double ground, double t, bool blower) {
    // The origin sits 51.5 above ground, so the local baseline lands exactly on the ground line.
    c.PushTransform(new TranslateTransform(Math.Round(x), Math.Round(ground - 51.5)));
    const double baseline = 51.5;
    var bob = Math.Sin(t * 5.2);
    // The same sine bob feeds several Body arguments, and blower picks the Fall mode over Summer.
    Body(c, 1, blower ? Mode.Fall : Mode.Summer, 22, baseline, -Math.Abs(bob) * 0.65, bob * 0.025, bob);
    if (blower) {
      B(c, 34, baseline - 17, 6, 2, ink);
      B(c, 34, baseline - 15, 10, 7, ink);
      B(c, 35, baseline - 14, 8, 5, 0xA87943);
      B(c, 36, baseline - 14, 6, 1, 0xD7B777);
      B(c, 38, baseline - 12, 3, 2, 0x4D5D5B);
      // Thirteen overlapping segments each step down by a third of a unit to form the slanted
      // nozzle.
      for (var i = 0; i < 13; i++) {
        B(c, 43 + i, baseline - 11 + i / 3.0, 2, 3, 0x3D5055);
        B(c, 43 + i, baseline - 11 + i / 3.0, 2, 1, 0x8D9A87);
      }
      B(c, 56, baseline - 8, 3, 5, ink);
      B(c, 57, baseline - 7, 1, 3, 0xB4BBA4);
      for (var i = 0; i < 12; i++) {
        // Twelve leaves spaced about 1/12 apart in phase travel 30 units right from x 61, over
        // arcs 10, 12, 14 or 16 high.
        var phase = (t * 0.7 + i * 0.083) % 1;
        Leaf(c, 61 + phase * 30, baseline - 3 - Math.Sin(phase * Math.PI) * (10 + i % 4 * 2),
          t * 3 + i, 1.8, i, null);
      }
    } else {
      L(c, 35, baseline - 14, 51, baseline - 5, 0x9EAE9D);
      L(c, 36, baseline - 14, 52, baseline - 5, ink);
      B(c, 33, baseline - 16, 6, 2, 0x4B5E5F);
      B(c, 48, baseline - 8, 25, 6, ink);
      B(c, 49, baseline - 7, 23, 4, 0x6D9067);
      B(c, 50, baseline - 7, 20, 1, 0xAFBD89);
      B(c, 55, baseline - 11, 10, 5, ink);
      B(c, 56, baseline - 10, 8, 3, 0x829282);
      B(c, 58, baseline - 11, 4, 1, 0xD5C8A1);
      B(c, 72, baseline - 5, 3, 2, 0x455B50);
      foreach (var wheel in new[] { 51.0, 70 }) {
        Oval(c, wheel, baseline - 2, 3, 3, ink);
        Oval(c, wheel, baseline - 2, 2, 2, 0x647778);
        B(c, wheel, baseline - 2, 1, 1, 0xD1C394);
        // The hub highlight steps through four positions around the wheel, advancing six steps per
        // unit of t.
        var accent = new[] { new Point(0, -2), new Point(2, 0), new Point(0, 2), new Point(-2, 0) }[
          (int)(t * 6) % 4
        ];
        B(c, wheel + accent.X, baseline - 2 + accent.Y, 1, 1, 0xA2B0A0);
      }
    }
    c.Pop();
  }

  public static void Submarine(DrawingContext c, double x, double y, double t) {
    c.PushTransform(new TranslateTransform(Math.Round(x), Math.Round(y)));
    (int Min, int Max)[] body = [
      (-10, 6), (-13, 9), (-15, 11), (-16, 12), (-16, 13), (-16, 13), (-16, 14), (-16, 14), (-16, 14),
      (-17, 14), (-17, 14), (-17, 14), (-17, 14), (-17, 14), (-18, 14), (-18, 14), (-18, 14), (-18, 14),
      (-18, 14), (-19, 14), (-19, 15), (-19, 15), (-20, 15), (-20, 15), (-21, 16), (-21, 16), (-22, 16), (-22, 16)
    ];
    // Row i of the table is drawn at y i - 28, so the hull spans -28 to -1 and widens toward the
    // bottom. Only rows 1 to 26 get inner shading, which leaves the first and last rows as solid
    // outline.
    for (var i = 0; i < body.Length; i++) {
      var (min, max) = body[i];
      var yy = i - 28.0;
      B(c, min, yy, max - min + 1, 1, 0x293F49);
      if (i is > 0 and < 27) {
        B(c, min + 1, yy, max - min - 1, 1, 0x536F7B);
        B(c, min + 2, yy, 3, 1, 0x3E5663);
        B(c, -5, yy, 7, 1, 0x738E94);
        B(c, 2, yy, 4, 1, 0x859D9D);
        B(c, 6, yy, 3, 1, 0x647E87);
        B(c, max - 2, yy, 2, 1, 0x405966);
      }
    }
    B(c, -11, -28, 19, 2, 0x344D59);
    B(c, -9, -27, 15, 1, 0xA3B3AD);
    B(c, -7, -31, 12, 1, 0x8FA6A7);
    foreach (var xx in new[] { -7.0, -1, 4 }) {
      B(c, xx, -31, 1, 4, 0x7D969C);
    }
    B(c, -3, -45, 3, 17, 0x344D59);
    B(c, -2, -44, 1, 16, 0xA2B4B1);
    B(c, -8, -46, 8, 3, 0x607F89);
    B(c, -8, -46, 7, 1, 0xB4C2B9);
    B(c, -9, -45, 2, 3, 0x2A4552);
    B(c, 6, -39, 2, 11, 0x607D89);
    B(c, 6, -39, 1, 10, 0x9BB0AE);
    B(c, 3, -40, 9, 2, 0x455F6D);
    B(c, 4, -40, 7, 1, 0x9BB0AE);
    B(c, -11, -19, 6, 10, 0x3E5967);
    B(c, -10, -18, 4, 8, 0x617E88);
    B(c, -9, -16, 1, 4, 0x94AAA8);
    foreach (var yy in new[] { -21.0, -13, -5 }) {
      B(c, 10, yy, 1, 1, 0x9BB0AE);
    }
    B(c, -24, -9, 13, 2, 0x293F49);
    B(c, -23, -9, 11, 1, 0x7B969D);
    B(c, 12, -8, 12, 2, 0x293F49);
    B(c, 13, -8, 10, 1, 0x7B969D);
    // glow cycles through 0, 1 and 2, advancing twice per unit of t, and pushes both trailing
    // streaks outward by that amount.
    var glow = (int)(t * 2) % 3;
    B(c, -29 - glow, 0, 14, 1, 0x7399A3);
    B(c, 15 + glow, 1, 17, 1, 0x7399A3);
    c.Pop();
  }
}
