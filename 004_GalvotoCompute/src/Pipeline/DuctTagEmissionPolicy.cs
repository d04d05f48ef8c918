/*
 * Shared rules and lookups for duct tag emission. It defines which content types apply to duct
 * runs and their default frequencies. Its lookups into the emission input throw on missing data,
 * except EnabledContentFor, which returns an empty set. Its value comparisons decide whether two
 * ducts show the same tag content: numeric values compare within 2 mm, and plan directions count
 * as turning only beyond 2 degrees. Ducts steeper than 45 degrees have no plan direction.
 */
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement.Math;

namespace Galvoto.Compute.Pipeline
{
    internal static class DuctTagEmissionPolicy
    {
        /// <summary>
        /// Absolute tolerance shared by every numeric comparison here. A difference of exactly 2.0
        /// counts as equal; 2.1 counts as changed.
        /// </summary>
        public const double ToleranceMm = 2.0;
        /// <summary>
        /// Plan directions closer than this angle, ignoring which way along the line they point, do
        /// not count as a turn.
        /// </summary>
        public const double TurnToleranceDegrees = 2.0;
        /// <summary>
        /// A duct whose 3D axis has a Z component above sin of this angle gets no plan direction.
        /// </summary>
        public const double PlanDirectionMaxSlopeDegrees = 45.0;

        /// <summary>
        /// Holds seven content types. DefaultFrequency covers the same seven, and the converter's
        /// rule-name switch lists the same seven explicitly.
        /// </summary>
        private static readonly HashSet<Configuration.ContentType> SupportedContent =
        [
            Configuration.ContentType.Size,
            Configuration.ContentType.Elevation,
            Configuration.ContentType.Length,
            Configuration.ContentType.Number,
            Configuration.ContentType.SystemAbbreviation,
            Configuration.ContentType.InsulationThickness,
            Configuration.ContentType.LiningThickness
        ];

        public static bool IsDuctRunSupportedContent(Configuration.ContentType contentType)
            => SupportedContent.Contains(contentType);

        /// <summary>
        /// Throws for any type outside the supported set, so callers need IsDuctRunSupportedContent
        /// to be true first.
        /// </summary>
        public static int DefaultFrequency(Configuration.ContentType contentType)
        {
            return contentType switch
            {
                Configuration.ContentType.Number => 1,
                Configuration.ContentType.Size => 5,
                Configuration.ContentType.LiningThickness => 5,
                Configuration.ContentType.InsulationThickness => 0,
                Configuration.ContentType.Elevation => 5,
                Configuration.ContentType.SystemAbbreviation => 0,
                Configuration.ContentType.Length => 1,
                _ => throw new InvalidOperationException($"{contentType} does not have a duct-run frequency default.")
            };
        }

        /// <summary>
        /// A missing duct means the input is inconsistent, so this throws rather than skipping the
        /// element.
        /// </summary>
        public static NormalizedDuct GetDuct(DuctTagEmissionInput input, ElementKey elementId)
        {
            if (!input.DuctsByElementId.TryGetValue(elementId, out var duct))
                throw new InvalidOperationException($"Duct tag emission input is missing duct element {elementId}.");
            return duct;
        }

        public static DuctTagContentEligibility GetEligibility(DuctTagEmissionInput input, ElementKey elementId)
        {
            if (!input.EligibilityByElementId.TryGetValue(elementId, out var eligibility))
                throw new InvalidOperationException($"Duct tag emission input is missing eligibility for duct element {elementId}.");
            return eligibility;
        }

        /// <summary>
        /// Unlike GetEligibility, a missing eligibility entry returns an empty set here, so such an
        /// element simply has no enabled content.
        /// </summary>
        public static IReadOnlySet<Configuration.ContentType> EnabledContentFor(
            DuctTagEmissionInput input,
            ElementKey elementId)
        {
            if (!input.EligibilityByElementId.TryGetValue(elementId, out var eligibility))
                return ReadOnlySetHelper.Create(new HashSet<Configuration.ContentType>());
            return eligibility.EnabledContentTypes;
        }

        /// <summary>
        /// An enabled content type without resolved settings is treated as inconsistent input and
        /// throws.
        /// </summary>
        public static ResolvedDuctTagContentSettings GetSettings(
            DuctTagContentEligibility eligibility,
            Configuration.ContentType contentType)
        {
            if (!eligibility.SettingsByContentType.TryGetValue(contentType, out var settings))
                throw new InvalidOperationException(
                    $"Duct element {eligibility.ElementId} has enabled content {contentType} without resolved settings.");
            return settings;
        }

        /// <summary>
        /// Size needs either a diameter or both width and height. Elevation and length always count
        /// as present. Number and system abbreviation need a non-blank string. Unsupported types
        /// report false.
        /// </summary>
        public static bool HasValue(NormalizedDuct duct, Configuration.ContentType contentType)
        {
            return contentType switch
            {
                Configuration.ContentType.Size => duct.Diameter.HasValue || (duct.Width.HasValue && duct.Height.HasValue),
                Configuration.ContentType.Elevation => true,
                Configuration.ContentType.Length => true,
                Configuration.ContentType.Number => !string.IsNullOrWhiteSpace(duct.Mark),
                Configuration.ContentType.SystemAbbreviation => !string.IsNullOrWhiteSpace(duct.SystemAbbreviation),
                Configuration.ContentType.InsulationThickness => duct.InsulationThickness.HasValue,
                Configuration.ContentType.LiningThickness => duct.LiningThickness.HasValue,
                _ => false
            };
        }

        /// <summary>
        /// A shape change, such as round to rectangular, counts as a size change before any
        /// dimension is compared. ShapeToken throws for a duct with neither a diameter nor both
        /// width and height, so both ducts need HasValue(Size) to be true.
        /// </summary>
        public static bool SizeChanged(NormalizedDuct previous, NormalizedDuct current)
        {
            var previousShape = ShapeToken(previous);
            var currentShape = ShapeToken(current);
            if (!StringComparer.Ordinal.Equals(previousShape, currentShape))
                return true;

            // Because both shape tokens match here, the null-forgiving reads on current are backed
            // by the same check. Example: 300x200 against 302x203 counts as changed, because the
            // height differs by 3 mm, above the 2 mm tolerance.
            return previousShape switch
            {
                "Round" => Changed(previous.Diameter!.Value, current.Diameter!.Value),
                "RectangularOrOval" => Changed(previous.Width!.Value, current.Width!.Value) ||
                                       Changed(previous.Height!.Value, current.Height!.Value),
                _ => throw new InvalidOperationException($"Cannot compare duct size for unsupported shape token '{previousShape}'.")
            };
        }

        /// <summary>
        /// Strictly greater than the tolerance, so this is the exact complement of
        /// EqualWithinTolerance.
        /// </summary>
        public static bool Changed(double previous, double current)
            => Math.Abs(previous - current) > ToleranceMm;

        /// <summary>
        /// Any one of center, top or bottom elevation differing by more than 2 mm counts as an
        /// elevation change.
        /// </summary>
        public static bool ElevationChanged(NormalizedDuct previous, NormalizedDuct current)
            => Changed(previous.CenterElevation, current.CenterElevation)
            || Changed(previous.TopElevation, current.TopElevation)
            || Changed(previous.BottomElevation, current.BottomElevation);

        public static bool EqualWithinTolerance(double left, double right)
            => Math.Abs(left - right) <= ToleranceMm;

        /// <summary>
        /// A duct counts as drawn when the host space scorer has placement geometry for it.
        /// </summary>
        public static bool IsDrawn(DuctTagEmissionInput input, ElementKey elementId)
            => input.HostSpaceScorer.HasPlacementGeometry(elementId);

        public static double EmptyArea(DuctTagEmissionInput input, ElementKey elementId)
            => input.HostSpaceScorer.GetEmptyPixelArea(elementId);

        public static bool TurnsBetween(NormalizedDuct left, NormalizedDuct right)
        {
            var leftDirection = PlanDirection(left);
            var rightDirection = PlanDirection(right);
            // If either duct lacks a plan direction (sloped or degenerate), no turn is reported.
            if (!leftDirection.HasValue || !rightDirection.HasValue)
                return false;

            // The absolute value of the dot product makes opposite directions along the same line
            // compare as parallel. cos 2° is about 0.99939, so only angles between the lines above
            // about 2° register as a turn.
            var cosine = Math.Abs(leftDirection.Value.DotProduct(rightDirection.Value));
            return cosine < Math.Cos(TurnToleranceDegrees * Math.PI / 180.0);
        }

        public static bool HasPlanDirection(NormalizedDuct duct) => PlanDirection(duct).HasValue;

        private static Vector2D? PlanDirection(NormalizedDuct duct)
        {
            var axis3 = duct.Geometry.ModelAxis3D;
            // sin 45° is about 0.707, so a 3D axis with |Z| above that yields null. When no 3D
            // axis is present, the slope check is skipped.
            if (axis3.HasValue && Math.Abs(axis3.Value.Z) > Math.Sin(PlanDirectionMaxSlopeDegrees * Math.PI / 180.0))
                return null;
            var axis = duct.Geometry.AxisVector2D;
            // A 2D axis shorter than 1e-9 is treated as having no direction, which avoids
            // normalizing a near-zero vector.
            return axis.HasValue && !(axis.Value.Length < 1e-9) ? axis.Value.Normalize() : null;
        }

        public static bool ContentValuesEqual(
            NormalizedDuct left,
            NormalizedDuct right,
            Configuration.ContentType contentType)
        {
            // Unsupported content never compares equal. Number and system abbreviation compare
            // ordinally, so case differences count as different.
            return contentType switch
            {
                Configuration.ContentType.Size => !SizeChanged(left, right),
                Configuration.ContentType.Elevation => !ElevationChanged(left, right),
                Configuration.ContentType.InsulationThickness => NullableThicknessEqual(left.InsulationThickness, right.InsulationThickness),
                Configuration.ContentType.LiningThickness => NullableThicknessEqual(left.LiningThickness, right.LiningThickness),
                Configuration.ContentType.Length => EqualWithinTolerance(left.Length, right.Length),
                Configuration.ContentType.Number => string.Equals(left.Mark, right.Mark, StringComparison.Ordinal),
                Configuration.ContentType.SystemAbbreviation => string.Equals(left.SystemAbbreviation, right.SystemAbbreviation, StringComparison.Ordinal),
                _ => false
            };
        }

        /// <summary>
        /// Two missing thicknesses are equal, one missing and one present differ, and two present
        /// values compare within 2 mm.
        /// </summary>
        private static bool NullableThicknessEqual(double? left, double? right)
        {
            if (!left.HasValue && !right.HasValue)
                return true;
            if (!left.HasValue || !right.HasValue)
                return false;
            return EqualWithinTolerance(left.Value, right.Value);
        }

        /// <summary>
        /// A diameter takes precedence, so a duct carrying a diameter plus width and height is
        /// treated as round.
        /// </summary>
        private static string ShapeToken(NormalizedDuct duct)
        {
            if (duct.Diameter.HasValue)
                return "Round";
            if (duct.Width.HasValue && duct.Height.HasValue)
                return "RectangularOrOval";
            throw new InvalidOperationException($"Duct {duct.ElementId} does not have enough size data for size comparison.");
        }
    }
}
