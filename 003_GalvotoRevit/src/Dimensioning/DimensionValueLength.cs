using Autodesk.Revit.DB;

namespace Galvoto.Revit.Dimensioning
{
    /// <summary>
    /// Formats a length in Revit's own manner — the project's unit and rounding settings, the
    /// dimension type's override — for strings this library writes itself.
    /// </summary>
    internal static class DimensionValueLength
    {
        private const double MmPerFoot = 304.8;

        /// <summary>
        /// A formatter for millimetre lengths: Revit's unit and unit-symbol settings, the type's
        /// override applied when there is one. The project and type are one each; only the value varies.
        /// </summary>
        public static System.Func<double, string> TextFor(Document document, DimensionType type)
        {
            Units units = document.GetUnits();
            FormatValueOptions options = new FormatValueOptions();
            FormatOptions presentation = type.GetUnitsFormatOptions();
            // A type that uses the default follows the project's units, so the options are left
            // empty.
            if (!presentation.UseDefault)
            {
                options.SetFormatOptions(presentation);
            }

            // The units and options are built once and reused for every value.
            return distanceMm => Text(units, options, distanceMm);
        }

        /// <summary>
        /// The string Revit formats for <paramref name="dimension" />'s value with its type's
        /// units; null when the dimension has no single value or no type.
        /// </summary>
        public static string Drawn(Dimension dimension)
        {
            double? value = dimension.Value;
            DimensionType type = dimension.DimensionType;
            return value.HasValue && type != null
                ? TextFor(dimension.Document, type).Invoke(value.GetValueOrDefault() * MmPerFoot)
                : null;
        }

        /// <summary>The value Revit draws for <paramref name="distanceMm" />, in the project's unit.</summary>
        public static string Text(Units units, FormatValueOptions options, double distanceMm)
        {
            // Format takes internal feet, for example 1500 mm → about 4.921 ft. The false asks for
            // display text, not the editing form.
            return UnitFormatUtils.Format(units, SpecTypeId.Length, distanceMm / MmPerFoot, false, options);
        }
    }
}
