/*
 * Turns frozen WPF drawings into frozen bitmaps on one dedicated STA background thread that runs
 * queued jobs in order. Bake queues the work and returns a task for the result, while BakeHere
 * renders directly on the calling thread.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DesktopSeasons;

internal static class Rasterizer {
  static readonly BlockingCollection<Action> jobs = [];

  static Rasterizer() {
    var thread = new Thread(() => {
      foreach (var job in jobs.GetConsumingEnumerable()) {
        job();
      }
    }) { IsBackground = true, Name = "Desktop Seasons artwork cache" };
    // WPF rendering objects need a single-threaded apartment thread.
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
  }

  internal static Task<BitmapSource> Bake(DrawingGroup drawing, int width, int height) {
    // Only a frozen drawing can be read safely from the artwork thread.
    if (!drawing.IsFrozen) {
      throw new InvalidOperationException("Artwork must be frozen before baking.");
    }
    // Continuations run asynchronously so awaiting code does not resume on the artwork thread.
    var completion = new TaskCompletionSource<BitmapSource>(TaskCreationOptions.RunContinuationsAsynchronously);
    jobs.Add(() => {
      try {
        completion.SetResult(BakeHere(drawing, width, height));
      } catch (Exception ex) {
        completion.SetException(ex);
      }
    });
    return completion.Task;
  }

  internal static BitmapSource BakeHere(DrawingGroup drawing, int width, int height) {
    var visual = new DrawingVisual();
    using (var context = visual.RenderOpen()) {
      context.DrawDrawing(drawing);
    }
    // At 96 DPI the pixel size equals the drawing's units, and content outside width × height is
    // cut off.
    var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
    bitmap.Render(visual);
    // Freezing lets the finished bitmap be used from other threads.
    bitmap.Freeze();
    return bitmap;
  }
}
