using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Dimensioning
{
    /// <summary>
    /// The vector model of a dimension's chosen font, read through WPF from the installed font file.
    /// Read once from the type's text parameters; null when the font cannot be offered, so its
    /// values keep Revit's offset.
    /// </summary>
    internal sealed class DimensionValueFont
    {
        /// <summary>Feet to millimetres, the height parameters' native unit.</summary>
        private const double MmPerFoot = 304.8;

        private readonly GlyphTypeface _glyphs;
        private readonly double _emSizeMm;
        private readonly double _heightMm;
        private readonly double _bottomMm;
        private readonly double _widthScale;

        /// <summary>
        /// <paramref name="descentEm" /> is the depth the drawing extends below a glyph's origin,
        /// in em, read from the font file's own metrics.
        /// </summary>
        private DimensionValueFont(GlyphTypeface glyphs, double descentEm, double heightMm, double widthScale)
        {
            _glyphs = glyphs;
            _heightMm = heightMm;
            // The type's text size is taken as cap height, so the em is larger. For example, 2.5
            // mm at a CapsHeight of 0.7 gives an em of about 3.571 mm.
            _emSizeMm = heightMm / glyphs.CapsHeight;
            // For example, a descent of 0.21 em at that em gives a bottom of about 0.75 mm.
            _bottomMm = descentEm * _emSizeMm;
            _widthScale = widthScale;
        }

        /// <summary>The font <paramref name="type" /> writes its values in, at the view's scale; null when none can be offered.</summary>
        /// <param name="type">The dimension type whose text parameters are read.</param>
        /// <param name="viewScale">Drawing height per view plane, so text stays the paper size Revit gave it.</param>
        public static DimensionValueFont Read(DimensionType type, double viewScale)
        {
            string family = type.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString();
            try
            {
                // TEXT_SIZE is in feet. For example, 2.5 mm at a scale of 100 gives 250 mm. A
                // missing parameter gives 0, which fails the height check below and yields null.
                double heightMm = (type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0d) * MmPerFoot *
                                  viewScale;
                // A missing width factor is taken as unstretched.
                double widthScale = type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1d;
                bool bold = type.get_Parameter(BuiltInParameter.TEXT_STYLE_BOLD)?.AsInteger() == 1;
                bool italic = type.get_Parameter(BuiltInParameter.TEXT_STYLE_ITALIC)?.AsInteger() == 1;
                // The CapsHeight > 0 test keeps the constructor's division by it from being by
                // zero.
                if (!string.IsNullOrWhiteSpace(family) && heightMm > 0d && widthScale > 0d &&
                    new Typeface(
                            new FontFamily(family),
                            italic ? FontStyles.Italic : FontStyles.Normal,
                            bold ? FontWeights.Bold : FontWeights.Normal,
                            FontStretches.Normal)
                        .TryGetGlyphTypeface(out GlyphTypeface glyphs) &&
                    glyphs.CapsHeight > 0d)
                {
                    // A fragment such as "#1" picks the face inside a font collection. With no
                    // fragment, TryParse fails and the index stays 0, the first face.
                    _ = int.TryParse(glyphs.FontUri.Fragment.TrimStart('#'), out int faceIndex);
                    using Stream stream = glyphs.GetFontStream();
                    // A font with no readable descent falls through to the warning and null.
                    if (FontLineDescent.ReadEm(stream, faceIndex) is double descentEm)
                    {
                        return new DimensionValueFont(glyphs, descentEm, heightMm, widthScale);
                    }
                }
            }
            catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException
                                          or UnauthorizedAccessException)
            {
                // An installed font file WPF cannot read.
                Logger.Warn($"{nameof(DimensionValueFont)}: '{family}' could not be read: {e.Message}");
                return null;
            }

            Logger.Warn($"{nameof(DimensionValueFont)}: '{family}' cannot be measured; values keep Revit's offset.");
            return null;
        }

        /// <summary>
        /// The advance widths of the string's glyphs, in em, joined into a key; null when one of its
        /// characters has no glyph.
        /// </summary>
        public string AdvanceKey(string value)
        {
            // The capacity is only a size hint of about eight characters per glyph.
            StringBuilder key = new StringBuilder(value.Length * 8);
            foreach (char character in value)
            {
                if (!_glyphs.CharacterToGlyphMap.TryGetValue(character, out ushort glyph))
                {
                    return null;
                }

                // Round-trip text in the invariant culture keeps the key the same on every
                // machine, and no two widths share text by rounding. Strings whose glyphs advance
                // alike share a key.
                key.Append(_glyphs.AdvanceWidths[glyph]
                        .ToString("R", CultureInfo.InvariantCulture))
                    .Append(';');
            }

            return key.ToString();
        }

        /// <summary>The drawing extent of the <paramref name="value" />'s glyphs in millimetres; null when
        /// one has no glyph or the glyphs advance nothing.</summary>
        public DimensionValueInk? Ink(string value)
        {
            double advanceEm = 0;
            foreach (char character in value)
            {
                // It stops rather than skipping the character, so a partial width is never
                // reported.
                if (!_glyphs.CharacterToGlyphMap.TryGetValue(character, out ushort glyph))
                {
                    return null;
                }

                advanceEm += _glyphs.AdvanceWidths[glyph];
            }

            // For example, three glyphs of 0.556 em give 1.668 em × 3.571 mm × 1.0 ≈ 5.96 mm. An
            // empty string advances nothing and yields null.
            return advanceEm > 0
                ? new DimensionValueInk(_bottomMm, _heightMm, advanceEm * _emSizeMm * _widthScale, 0)
                : default(DimensionValueInk?);
        }
    }
}
