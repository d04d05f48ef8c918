/*
 * Draws one frozen 32-pixel initials badge per founder and caches it by founder Id behind a lock,
 * so later calls for the same Id return the same image.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Galvoto.Revit.UI.Chat;

/// <summary>A round initials badge per founder (no portrait images ship with the pack).</summary>
public static class FounderAvatars
{
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.Ordinal);

    public static ImageSource For(Founder founder)
    {
        lock (Cache)
        {
            // The cache is keyed on Id, not on name, so a renamed founder keeps the badge first
            // drawn for that Id.
            if (Cache.TryGetValue(founder.Id, out var cached)) return cached;

            // Splitting on whitespace and taking the first letter of at most two words turns
            // "alpha beta gamma" into "AB". A one-word name gives one letter, and an empty name
            // gives an empty badge.
            var initials = string.Concat(founder.Name
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Take(2)
                .Select(word => char.ToUpperInvariant(word[0])));
            var text = new FormattedText(
                initials, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 14, Brushes.White, 1.0);
            var group = new DrawingGroup();
            using (var context = group.Open())
            {
                // The circle is centered at (16, 16) with radius 16, so it fills a 32 by 32 area.
                context.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x3B, 0x6E, 0xA8)), null, new Point(16, 16), 16, 16);
                // Offsetting by half the text's measured size centers the initials in the circle.
                context.DrawText(text, new Point(16 - text.Width / 2, 16 - text.Height / 2));
            }

            var image = new DrawingImage(group);
            // Freezing makes the cached image read-only, so it can be shared by every badge that
            // uses it.
            image.Freeze();
            Cache[founder.Id] = image;
            return image;
        }
    }
}
