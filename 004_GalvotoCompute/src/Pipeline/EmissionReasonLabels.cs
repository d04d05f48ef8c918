/*
 * Builds readable labels explaining why a duct tag is emitted. The set overload sorts reasons by
 * numeric enum value and labels each one against the content type. It then drops repeated labels
 * and joins the rest with ", "; an empty set gives null. Content labels use short names for three
 * types and otherwise split the enum name into words.
 */
using System.Text;

namespace Galvoto.Compute.Pipeline
{
    public static class EmissionReasonLabels
    {
        public const string Separator = ", ";

        public static string? ForDuct(
            IReadOnlySet<DuctTagEmissionReason> reasons,
            Configuration.ContentType contentType)
        {
            Guard.ThrowIfNull(reasons, nameof(reasons));
            // Returns null rather than an empty string when there are no reasons, so the
            // converter's EmissionReason stays null.
            if (reasons.Count == 0)
                return null;
            // Sorting by enum value makes the joined text independent of the set's iteration
            // order. Distinct keeps the first occurrence of each label in that sorted order.
            var labels = reasons
                .OrderBy(reason => (int)reason)
                .Select(reason => ForDuct(reason, contentType))
                .Distinct(StringComparer.Ordinal);
            return string.Join(Separator, labels);
        }

        public static string ForDuct(DuctTagEmissionReason reason, Configuration.ContentType contentType)
        {
            // Value-change reasons embed the content label, e.g. Elevation gives "Elevation
            // changed" and "Before elevation change". A reason outside the listed cases throws
            // ArgumentOutOfRangeException.
            return reason switch
            {
                DuctTagEmissionReason.ValueAtRunStart => "Run start",
                DuctTagEmissionReason.ValueAtRunEnd => "Run end",
                DuctTagEmissionReason.ValueChangedMidRun =>
                    ContentLabel(contentType) + " changed",
                DuctTagEmissionReason.BeforeValueChange =>
                    "Before " + ContentLabel(contentType).ToLowerInvariant() + " change",
                DuctTagEmissionReason.DirectionChanged => "Direction changed",
                DuctTagEmissionReason.BeforeDirectionChange => "Before direction change",
                DuctTagEmissionReason.SlopedDuct => "Sloped duct",
                DuctTagEmissionReason.CutPlaneCrossing => "Cut plane",
                DuctTagEmissionReason.FrequencyFill => "Readability repeat",
                DuctTagEmissionReason.OncePerRunFill => "Once per run",
                _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, "Unknown duct emission reason.")
            };
        }

        /// <summary>
        /// Example: SystemAbbreviation gives "System required".
        /// </summary>
        public static string Fallback(Configuration.ContentType contentType)
            => ContentLabel(contentType) + " required";

        public static string ContentLabel(Configuration.ContentType contentType)
        {
            return contentType switch
            {
                Configuration.ContentType.SystemAbbreviation => "System",
                Configuration.ContentType.InsulationThickness => "Insulation",
                Configuration.ContentType.LiningThickness => "Lining",
                _ => SplitWords(contentType.ToString())
            };
        }

        /// <summary>
        /// Inserts a space before every upper-case letter after the first and lower-cases that
        /// letter, e.g. "ValueName" becomes "Value name". Consecutive capitals each split, so "ABC"
        /// becomes "A b c".
        /// </summary>
        private static string SplitWords(string name)
        {
            var builder = new StringBuilder(name.Length + 4);
            for (var index = 0; index < name.Length; index++)
            {
                var character = name[index];
                if (index > 0 && char.IsUpper(character))
                {
                    builder.Append(' ');
                    builder.Append(char.ToLowerInvariant(character));
                }
                else
                    builder.Append(character);
            }
            return builder.ToString();
        }
    }
}
