// Stand-in for Revit's API: units (internal unit is the foot, angles in radians) and value formatting
// (a metric project: lengths shown in millimetres).
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IDisposable, IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() { TypeId = ""; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => obj is ForgeTypeId f && Equals(f);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
        public void Dispose() { }
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("autodesk.spec.aec:angle-2.0.0");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:number-2.0.0");
        public static ForgeTypeId Slope { get; } = new ForgeTypeId("autodesk.spec.aec:slope-2.0.0");
        public static ForgeTypeId AirFlow { get; } = new ForgeTypeId("autodesk.spec.aec.hvac:airFlow-2.0.0");
        public static ForgeTypeId String { get; } = new ForgeTypeId("autodesk.spec:string-2.0.0");
        public static ForgeTypeId Boolean { get; } = new ForgeTypeId("autodesk.spec:boolean-2.0.0");

        internal static ForgeTypeId FromSpec(string spec)
        {
            switch (spec)
            {
                case "length": return Length;
                case "angle": return Angle;
                case "slope": return Slope;
                case "airflow": return AirFlow;
                case "yesno": return Boolean;
                case "number": return Number;
                default: return new ForgeTypeId();
            }
        }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Feet { get; } = new ForgeTypeId("autodesk.unit.unit:feet-1.0.1");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
        public static ForgeTypeId Degrees { get; } = new ForgeTypeId("autodesk.unit.unit:degrees-1.0.1");
        public static ForgeTypeId Radians { get; } = new ForgeTypeId("autodesk.unit.unit:radians-1.0.1");
        public static ForgeTypeId LitersPerSecond { get; } = new ForgeTypeId("autodesk.unit.unit:litersPerSecond-1.0.1");
        public static ForgeTypeId CubicFeetPerMinute { get; } = new ForgeTypeId("autodesk.unit.unit:cubicFeetPerMinute-1.0.1");
        public static ForgeTypeId Percentage { get; } = new ForgeTypeId("autodesk.unit.unit:percentage-1.0.0");

        /// <summary>How many of the unit make one internal unit.</summary>
        internal static double PerInternal(ForgeTypeId unit)
        {
            if (unit == Millimeters) return 304.8;
            if (unit == Meters) return 0.3048;
            if (unit == Degrees) return 180.0 / Math.PI;
            if (unit == LitersPerSecond) return 28.316846592;   // internal flow: cubic feet per second
            if (unit == CubicFeetPerMinute) return 60.0;
            if (unit == Percentage) return 100.0;
            // Any unit not listed here converts with factor 1, feet included as expected, but so
            // do unrelated units. Revit converts every measurable unit by its own factor.
            return 1.0;
        }
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTypeId.PerInternal(unitTypeId);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / UnitTypeId.PerInternal(unitTypeId);
        public static bool IsUnit(ForgeTypeId forgeTypeId) => forgeTypeId?.TypeId.StartsWith("autodesk.unit.unit:") == true;
    }

    public static class LabelUtils
    {
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            if (unitTypeId == UnitTypeId.Millimeters) return "Millimeters";
            if (unitTypeId == UnitTypeId.Meters) return "Meters";
            if (unitTypeId == UnitTypeId.Feet) return "Feet";
            if (unitTypeId == UnitTypeId.Degrees) return "Degrees";
            if (unitTypeId == UnitTypeId.LitersPerSecond) return "Liters per second";
            // Units without a label here, such as percentage, return their raw identifier, while
            // Revit gives a readable label for every unit.
            return unitTypeId?.TypeId ?? "";
        }
    }

    public class Units : APIObject
    {
        /// <summary>
        /// These are fixed settings of a metric project, the same for every document. Revit reads
        /// these format options from the project's own unit settings, which a user can change.
        /// </summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
        {
            if (specTypeId == SpecTypeId.Length) return new FormatOptions(UnitTypeId.Millimeters, 1.0);
            if (specTypeId == SpecTypeId.Angle) return new FormatOptions(UnitTypeId.Degrees, 0.01);
            if (specTypeId == SpecTypeId.AirFlow) return new FormatOptions(UnitTypeId.LitersPerSecond, 0.1);
            if (specTypeId == SpecTypeId.Slope) return new FormatOptions(UnitTypeId.Percentage, 0.01);
            return new FormatOptions(new ForgeTypeId("autodesk.unit.unit:general-1.0.1"), 0.01);
        }

        internal static string Spaced(string s)
        {
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public class FormatOptions : APIObject
    {
        private readonly ForgeTypeId _unit;
        public FormatOptions() : this(UnitTypeId.Millimeters, 1.0) { UseDefault = true; }
        internal FormatOptions(ForgeTypeId unit, double accuracy) { _unit = unit; Accuracy = accuracy; }
        internal FormatOptions(JObject o) : this(UnitTypeId.Millimeters, 1.0)
        {
            UseDefault = o == null || J.Bool(o, "useDefault", true);
            if (o != null)
            {
                Accuracy = J.Dbl(o, "accuracy", 1.0);
                SuppressTrailingZeros = J.Bool(o, "suppressTrailingZeros");
                SuppressLeadingZeros = J.Bool(o, "suppressLeadingZeros");
                UseDigitGrouping = J.Bool(o, "useDigitGrouping");
                SuppressSpaces = J.Bool(o, "suppressSpaces");
                if (J.Str(o, "unit") is string u) _unit = new ForgeTypeId(u);
            }
        }
        public bool UseDefault { get; set; }
        public double Accuracy { get; set; }
        public RoundingMethod RoundingMethod { get; set; } = RoundingMethod.Nearest;
        public bool SuppressTrailingZeros { get; set; }
        public bool SuppressLeadingZeros { get; set; }
        public bool SuppressSpaces { get; set; }
        public bool UseDigitGrouping { get; set; }
        public ForgeTypeId GetUnitTypeId() => _unit;
        /// <summary>
        /// Always the empty identifier here, unlike Revit, which returns the unit symbol chosen in
        /// the options.
        /// </summary>
        public ForgeTypeId GetSymbolTypeId() => new ForgeTypeId();
    }

    public class FormatValueOptions : APIObject
    {
        internal FormatOptions Options;
        public FormatValueOptions() { }
        public bool AppendUnitSymbol { get; set; }
        public void SetFormatOptions(FormatOptions formatOptions) => Options = formatOptions;
        public FormatOptions GetFormatOptions() => Options;
    }

    public static class UnitFormatUtils
    {
        /// <summary>
        /// forEditing and AppendUnitSymbol are ignored, so no unit symbol is ever added here. In
        /// Revit, AppendUnitSymbol adds the symbol of the format options to the text.
        /// </summary>
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions)
        {
            var fo = formatValueOptions?.Options;
            if (fo == null || fo.UseDefault) fo = units.GetFormatOptions(specTypeId);
            return FormatWith(fo, value);
        }

        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) => Format(units, specTypeId, value, forEditing, null);

        internal static string FormatWith(FormatOptions fo, double value)
        {
            var v = UnitUtils.ConvertFromInternalUnits(value, fo.GetUnitTypeId());
            var acc = fo.Accuracy <= 0 ? 1.0 : fo.Accuracy;
            var rounded = fo.RoundingMethod == RoundingMethod.Up ? Math.Ceiling(v / acc) * acc
                : fo.RoundingMethod == RoundingMethod.Down ? Math.Floor(v / acc) * acc : Math.Round(v / acc) * acc;
            var decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(acc) - 1e-9));
            var s = rounded.ToString((fo.UseDigitGrouping ? "#,0." : "0.") + new string(fo.SuppressTrailingZeros ? '#' : '0', decimals), CultureInfo.InvariantCulture).TrimEnd('.');
            if (fo.SuppressLeadingZeros && s.StartsWith("0.")) s = s.Substring(1);
            return s;
        }

        /// <summary>The value string of a parameter value of the given spec, in this project's units.</summary>
        internal static string FormatSpec(string spec, double value)
        {
            var units = new Units();
            switch (spec)
            {
                case "length": return FormatWith(units.GetFormatOptions(SpecTypeId.Length), value);
                case "angle": return FormatWith(units.GetFormatOptions(SpecTypeId.Angle), value) + "°";
                case "slope": return FormatWith(units.GetFormatOptions(SpecTypeId.Slope), value) + "%";
                case "airflow": return FormatWith(units.GetFormatOptions(SpecTypeId.AirFlow), value) + " L/s";
                default: return value.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }
    }
}
