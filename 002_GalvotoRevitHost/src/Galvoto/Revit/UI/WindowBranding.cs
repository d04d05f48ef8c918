/*
 * Supplies window icons and a cropped title-bar mark from .ico files embedded in this assembly,
 * choosing the white or black variant from the current WPF UI application theme. Resources are
 * located by name suffix and fully decoded into frozen bitmaps. The mark is trimmed to its visible
 * pixels plus a one-pixel margin. Every call reopens and decodes the resource; nothing is cached
 * between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI
{
    /// <summary>Galvoto window iconography: selects the icon set by theme — white set on Dark/HC, black set otherwise.</summary>
    internal static class WindowBranding
    {
        private const string BlackIconSuffix = ".Icons.galvoto.ico";
        private const string WhiteIconSuffix = ".Icons.galvoto-white.ico";

        public static BitmapImage GetThemeIcon() => LoadIconBitmap(GetThemeIconSuffix());

        public static void Apply(Window window)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            // Throws InvalidOperationException when the theme's icon resource cannot be found or
            // opened.
            window.Icon = GetThemeIcon();
        }

        /// <summary>Also sets the visible title-bar icon tile to the clean single-shape symbol.</summary>
        public static void Apply(Window window, TitleBar titleBar)
        {
            Apply(window);
            if (titleBar == null)
                return;
            // 32 is the minimum frame width requested, so the title bar gets the smallest icon
            // frame at least 32 pixels wide.
            titleBar.Icon = new ImageIcon { Source = GetMarkSource(32) };
        }

        private static string GetThemeIconSuffix()
        {
            // Every theme other than Dark and HighContrast, Light included, falls to the black
            // set.
            switch (ApplicationThemeManager.GetAppTheme())
            {
                case ApplicationTheme.Dark:
                case ApplicationTheme.HighContrast:
                    return WhiteIconSuffix;
                default:
                    return BlackIconSuffix;
            }
        }

        private static Stream OpenEmbeddedIcon(string nameSuffix)
        {
            var assembly = typeof(WindowBranding).Assembly;
            // Takes the first manifest resource whose name ends with the suffix, ignoring case.
            // Missing names and missing streams become InvalidOperationException instead of a null
            // return.
            var resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith(nameSuffix, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Galvoto icon resource not embedded: " + nameSuffix);
            return assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException("Galvoto icon resource missing: " + resourceName);
        }

        private static BitmapImage LoadIconBitmap(string nameSuffix)
        {
            using (var stream = OpenEmbeddedIcon(nameSuffix))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
                // when the using block ends. Freeze makes the bitmap immutable and usable across
                // threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>The clean single-shape mark for the current theme, cropped to its transparent bounding box,
        /// picked at the smallest icon frame ≥ <paramref name="minPixelWidth"/> to stay crisp at tile size.</summary>
        public static BitmapSource GetMarkSource(int minPixelWidth)
        {
            using (var stream = OpenEmbeddedIcon(GetThemeIconSuffix()))
            {
                var decoder = new IconBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Frames are sorted by width and the narrowest that is at least minPixelWidth
                // wins. For example, with frames of 16, 32 and 48, a request of 32 picks the 32
                // frame. If none is wide enough, the last frame in decoder order is used, which
                // need not be the widest.
                var frame = decoder.Frames.OrderBy(f => f.PixelWidth).FirstOrDefault(f => f.PixelWidth >= minPixelWidth)
                    ?? decoder.Frames[decoder.Frames.Count - 1];
                return CropToMark(frame);
            }
        }

        private static BitmapSource CropToMark(BitmapSource frame)
        {
            // Pixels are read as 4 bytes each, with alpha at offset 3 of every pixel.
            int stride = frame.PixelWidth * 4;
            var pixels = new byte[stride * frame.PixelHeight];
            frame.CopyPixels(pixels, stride, 0);
            int minX = frame.PixelWidth, minY = frame.PixelHeight, maxX = -1, maxY = -1;
            for (int y = 0; y < frame.PixelHeight; y++)
                for (int x = 0; x < frame.PixelWidth; x++)
                {
                    // Alpha of 8 or less counts as transparent, so near-invisible edge pixels do
                    // not widen the box.
                    if (pixels[y * stride + x * 4 + 3] <= 8)
                        continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            // maxX stays -1 only when no pixel passed the alpha test. In that case the whole frame
            // is returned frozen.
            if (maxX < 0)
            {
                frame.Freeze();
                return frame; // nothing opaque found; keep as-is
            }

            // Example with a 32x32 frame whose visible pixels span x 4..27 and y 6..25: the rect
            // is left 3, top 5, width 26, height 22. The edges are clamped so the padding never
            // leaves the frame.
            int pad = 1;
            int left = Math.Max(0, minX - pad), top = Math.Max(0, minY - pad);
            int right = Math.Min(frame.PixelWidth, maxX + 1 + pad), bottom = Math.Min(frame.PixelHeight, maxY + 1 + pad);
            var cropped = new CroppedBitmap(frame, new Int32Rect(left, top, right - left, bottom - top));
            cropped.Freeze();
            return cropped;
        }
    }
}
