/*
 * Supplies Galvoto window icons from icon files embedded in this assembly, choosing the white
 * variant for Dark or HighContrast app themes and the black one otherwise. `Apply` sets
 * `Window.Icon` from the whole `.ico`. When given a title bar, it also sets an `ImageIcon` built
 * from a single frame cropped to its non-transparent pixels. The theme is read and the resource
 * decoded on each call, so a window keeps its icon until `Apply` runs again.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Galvoto.Revit.UI;

/// <summary>
/// Revit UI windows use Wpf.Ui theme controls. Official window/title-bar icons
/// follow the app theme.
/// </summary>
internal static class WindowBranding
{
    private const string BlackIconSuffix = ".Icons.galvoto.ico";
    private const string WhiteIconSuffix = ".Icons.galvoto-white.ico";

    public static BitmapImage GetThemeIcon() =>
        LoadIconBitmap(GetThemeIconSuffix());

    /// <summary>
    /// Sets the window taskbar/alt-tab icon to match the current application theme.
    /// </summary>
    public static void Apply(Window window)
    {
        if (window == null)
        {
            throw new ArgumentNullException(nameof(window));
        }

        window.Icon = GetThemeIcon();
    }

    public static void Apply(Window window, TitleBar? titleBar)
    {
        Apply(window);
        if (titleBar == null)
        {
            return;
        }

        titleBar.Icon = new ImageIcon
        {
            Source = GetMarkSource(minPixelWidth: 32),
        };
    }

    private static string GetThemeIconSuffix()
    {
        var theme = ApplicationThemeManager.GetAppTheme();
        return theme == ApplicationTheme.Dark || theme == ApplicationTheme.HighContrast
            ? WhiteIconSuffix
            : BlackIconSuffix;
    }

    private static Stream OpenEmbeddedIcon(string nameSuffix)
    {
        var asm = typeof(WindowBranding).Assembly;
        // Resources are matched by name suffix, ignoring case, so the assembly's namespace prefix
        // does not matter. A missing resource throws `InvalidOperationException`.
        var resource = asm.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(nameSuffix, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException(
                "Galvoto icon resource not embedded: " + nameSuffix);
        return asm.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException(
                "Galvoto icon resource missing: " + resource);
    }

    private static BitmapImage LoadIconBitmap(string nameSuffix)
    {
        using var stream = OpenEmbeddedIcon(nameSuffix);
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.StreamSource = stream;
        // `OnLoad` decodes everything during `EndInit`, so the stream can be disposed when the
        // method returns. `Freeze` makes the bitmap usable from other threads.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// Smallest frame of at least the requested width in the multi-resolution .ico,
    /// cropped to the mark, for the title-bar <see cref="ImageIcon"/>.
    /// </summary>
    public static BitmapSource GetMarkSource(int minPixelWidth)
    {
        using var stream = OpenEmbeddedIcon(GetThemeIconSuffix());
        var decoder = new IconBitmapDecoder(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);
        // Picks the smallest frame at least `minPixelWidth` wide. If none qualifies, it falls back
        // to the last frame in file order. For frames of 16, 32 and 48 pixels, a minimum of 32
        // picks 32 and a minimum of 64 picks whichever frame the file lists last.
        var frame = decoder.Frames
            .OrderBy(f => f.PixelWidth)
            .FirstOrDefault(f => f.PixelWidth >= minPixelWidth)
            ?? decoder.Frames[^1];
        return CropToMark(frame);
    }

    private static BitmapSource CropToMark(BitmapSource frame)
    {
        // Reads pixels as 4 bytes each, with byte 3 as alpha.
        var stride = frame.PixelWidth * 4;
        var buffer = new byte[stride * frame.PixelHeight];
        frame.CopyPixels(buffer, stride, 0);

        var minX = frame.PixelWidth;
        var maxX = -1;
        var minY = frame.PixelHeight;
        var maxY = -1;
        for (var y = 0; y < frame.PixelHeight; y++)
        {
            for (var x = 0; x < frame.PixelWidth; x++)
            {
                // Alpha values up to 8 count as transparent and do not widen the bounds.
                if (buffer[y * stride + x * 4 + 3] <= 8)
                {
                    continue;
                }

                if (x < minX)
                {
                    minX = x;
                }
                if (x > maxX)
                {
                    maxX = x;
                }
                if (y < minY)
                {
                    minY = y;
                }
                if (y > maxY)
                {
                    maxY = y;
                }
            }
        }

        // A fully transparent frame has no bounds and is returned uncropped.
        if (maxX < 0)
        {
            frame.Freeze();
            return frame;
        }

        // Keeps one pixel of margin on each side, clamped to the frame. For a 32-wide frame with
        // visible x from 4 to 27, `cropX` is 3 and `cropW` is min(32, 29) − 3 = 26.
        var cropX = Math.Max(0, minX - 1);
        var cropY = Math.Max(0, minY - 1);
        var cropW = Math.Min(frame.PixelWidth, maxX + 2) - cropX;
        var cropH = Math.Min(frame.PixelHeight, maxY + 2) - cropY;
        var cropped = new CroppedBitmap(frame, new Int32Rect(cropX, cropY, cropW, cropH));
        cropped.Freeze();
        return cropped;
    }
}
