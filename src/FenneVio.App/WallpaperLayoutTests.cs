/*
 * Checks that the wallpaper layers fill MainWindow's whole content frame and leave the page layout
 * unchanged. The test covers two themes, both sidebar states and three window sizes, which makes
 * 12 layouts, each run with three solid images. For each case ContentRoot is laid out at a fixed
 * size, and element bounds and image stretch settings are checked. The frame is then rendered so
 * that sample pixels from edges and from beside the sidebar seam can be compared. Finally the
 * wallpaper, theme, sidebar and page are reset and laid out again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenneVio.App;

internal static class WallpaperLayoutTests
{
    internal static void Verify(MainWindow window)
    {
        window.TestSettingsPage();
        // The three images differ in pixel size, aspect ratio and DPI, so fill and alignment are
        // tested across source shapes.
        var images = new[] {
            Solid(13, 29, 96),
            Solid(37, 11, 144),
            Solid(17, 17, 192)
        };
        foreach (var themeId in new[] { "purple", "light" })
        foreach (var sidebar in new[] { true, false })
        foreach (var size in new[] { new Size(960, 720), new Size(1080, 780), new Size(1536, 900) })
        {
            window.SetAppearancePreview(themeId, false);
            window.SetSidebar(sidebar, false);
            Layout(window, size);
            // The page body's bounds are recorded before this round's images are set, to check
            // that no wallpaper moves the page.
            var expectedPage = Bounds(window.PageBody, window.ContentRoot);
            foreach (var image in images)
            {
                window.WallpaperImage.ImageSource = image;
                window.Wallpaper.Opacity = 0.30;
                Layout(window, size);
                var expectedFrame = new Rect(default, size);
                if (!Same(Bounds(window.Wallpaper, window.ContentRoot), expectedFrame) ||
                    !Same(Bounds(window.WallpaperDimmer, window.ContentRoot), expectedFrame) ||
                    !Same(Bounds(window.PageBody, window.ContentRoot), expectedPage) ||
                    window.WallpaperImage.Stretch != Stretch.UniformToFill || window.WallpaperImage.AlignmentX != AlignmentX.Center ||
                    window.WallpaperImage.AlignmentY != AlignmentY.Center || !window.Wallpaper.ClipToBounds ||
                    window.Wallpaper.IsHitTestVisible || window.WallpaperDimmer.IsHitTestVisible)
                    throw new InvalidOperationException("TEST_WALLPAPER_FULL_FRAME_LAYOUT_FAILED");
                // The third image is rendered at 192 DPI and the others at 96, so a double-scale
                // render is also checked.
                CheckPixels(window, size, ReferenceEquals(image, images[2]) ? 192 : 96);
            }
        }
        window.WallpaperImage.ImageSource = null;
        window.Wallpaper.Opacity = 0.18;
        window.SetAppearancePreview("graphite", false);
        window.SetSidebar(false, false);
        window.TestPage(false);
        Layout(window, new Size(1080, 740));
    }

    private static BitmapSource Solid(int width, int height, double dpi)
    {
        // Every pixel gets the same four bytes, so any difference between samples comes from
        // layout or shading and not from the image.
        var pixels = new byte[width * height * 4];
        for (var i = 0; i < pixels.Length; i += 4) { pixels[i] = 64; pixels[i + 1] = 92; pixels[i + 2] = 211; pixels[i + 3] = 255; }
        var image = BitmapSource.Create(width, height, dpi, dpi, PixelFormats.Bgra32, null, pixels, width * 4);
        // The bitmap is frozen, which makes it unmodifiable.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The layout is forced at the given size, independent of the real window's size, and
    /// UpdateLayout flushes it before bounds are read.
    /// </summary>
    private static void Layout(MainWindow window, Size size)
    {
        window.ContentRoot.Measure(size);
        window.ContentRoot.Arrange(new Rect(default, size));
        window.ContentRoot.UpdateLayout();
    }

    /// <summary>
    /// Returns the element's rendered rectangle in the root's coordinates.
    /// </summary>
    private static Rect Bounds(FrameworkElement element, FrameworkElement root) =>
        element.TransformToAncestor(root).TransformBounds(new Rect(element.RenderSize));

    /// <summary>
    /// Each edge may differ by less than half a unit, to allow for layout rounding.
    /// </summary>
    private static bool Same(Rect a, Rect b) => Math.Abs(a.X - b.X) < .5 && Math.Abs(a.Y - b.Y) < .5 &&
        Math.Abs(a.Width - b.Width) < .5 && Math.Abs(a.Height - b.Height) < .5;

    private static void CheckPixels(MainWindow window, Size size, int dpi)
    {
        // The pixel size scales with DPI; for example, 1080 wide at 192 DPI gives 1080 * 192 / 96
        // = 2160 pixels.
        var bitmap = new RenderTargetBitmap((int)size.Width * dpi / 96, (int)size.Height * dpi / 96, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(window.ContentRoot);
        var seam = Bounds(window.Sidebar, window.ContentRoot).Right;
        // The samples are the top centre, both top corners 16 units in, just right of the
        // sidebar's edge, the middle of the right edge and the bottom centre.
        var points = new[] { new Point(size.Width / 2, 2), new Point(16, 2), new Point(size.Width - 16, 2),
            new Point(seam + 2, 46), new Point(size.Width - 2, size.Height / 2), new Point(size.Width / 2, size.Height - 2) };
        byte[]? first = null;
        foreach (var point in points)
        {
            var pixel = new byte[4];
            // Layout coordinates are converted to device pixels before one pixel is copied.
            bitmap.CopyPixels(new Int32Rect((int)(point.X * dpi / 96), (int)(point.Y * dpi / 96), 1, 1), pixel, 4, 0);
            // The first sample is the reference, and every sample must be opaque with its first
            // three channels within 2 of the reference.
            first ??= pixel;
            if (pixel[3] != 255 || (from value in pixel.Take(3).Where((value, index) => Math.Abs(value - first[index]) > 2) select value).Any())
            {
                // On a mismatch, JSON details and a PNG of the render are written to "preview",
                // and then the test throws.
                var output = Path.Combine(AppContext.BaseDirectory, "preview");
                Directory.CreateDirectory(output);
                File.WriteAllText(Path.Combine(output, "wallpaper-layout-failure.json"),
                    JsonSerializer.Serialize(new { fullFrame = true, size = new { width = size.Width, height = size.Height }, dpi,
                        sample = new { x = point.X, y = point.Y }, background = first, pixel,
                        sidebar = window.Sidebar.ActualWidth, sourceWidth = window.WallpaperImage.ImageSource.Width,
                        sourceHeight = window.WallpaperImage.ImageSource.Height }));
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = File.Create(Path.Combine(output, "wallpaper-layout-failure.png")); encoder.Save(stream);
                throw new InvalidOperationException("TEST_WALLPAPER_EDGE_SHADE_SEAM_FAILED");
            }
        }
    }
}
