/*
 * Builds the trigger settings of a combined binding and the default frequency shown for it.
 * AlignSharedSettings takes frequency and the minimum duct and pipe lengths from a shared source
 * and keeps the length-skip and slope defaults only for the content types that use them. It then
 * passes the result through Normalize, which turns a record with no values into null.
 * FrequencyPlaceholder resolves content type names to one placement type and formats that type's
 * default frequency.
 */
using Galvoto.Compute;
using Galvoto.Compute.Configuration;
using Galvoto.Compute.Pipeline;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Galvoto.Revit.UI.ConfigEditor
{
    internal static class CombinedBindingTriggerSettings
    {
        /// <summary>
        /// One resolver instance is shared by every call; ResolvePlacementContentTypeName is its
        /// only user here.
        /// </summary>
        private static readonly PlacementContentTypeResolver PlacementContentTypeResolver = new PlacementContentTypeResolver();

        public static DuctAtomicTriggerSettingsJson AlignSharedSettings(
            string contentTypeName,
            DuctAtomicTriggerSettingsJson current,
            DuctAtomicTriggerSettingsJson sharedSource)
        {
            var length = IsLengthContent(contentTypeName);
            var slope = IsSlopeContent(contentTypeName);
            // A null current starts from an empty record. Example: content "Size", current with
            // DefaultSlope 2 and sharedSource null leaves all five fields null, so the method
            // returns null.
            return Normalize((current ?? new DuctAtomicTriggerSettingsJson(null, null, null)) with
            {
                Frequency = sharedSource?.Frequency,
                MinimumDuctLengthMm = sharedSource?.MinimumDuctLengthMm,
                MinimumPipeLengthMm = sharedSource?.MinimumPipeLengthMm,
                DefaultLengthToSkipMm = length ? current?.DefaultLengthToSkipMm : null,
                DefaultSlope = slope ? current?.DefaultSlope : null,
            });
        }

        public static DuctAtomicTriggerSettingsJson Normalize(DuctAtomicTriggerSettingsJson settings)
        {
            // Null means no trigger settings, so a record with none of these five values set
            // collapses to it.
            return settings.MinimumDuctLengthMm.HasValue
                || settings.MinimumPipeLengthMm.HasValue
                || settings.Frequency.HasValue
                || settings.DefaultLengthToSkipMm.HasValue
                || settings.DefaultSlope.HasValue
                ? settings
                : null;
        }

        public static string FrequencyPlaceholder(IEnumerable<string> contentTypeNames)
        {
            var placement = ResolvePlacementContentTypeName(contentTypeNames);
            return $"Default = {DefaultFrequencyFor(placement).ToString(CultureInfo.InvariantCulture)}";
        }

        public static string ResolvePlacementContentTypeName(IEnumerable<string> contentTypeNames)
        {
            var parsed = new HashSet<ContentType>();
            foreach (var name in contentTypeNames)
            {
                // Parsing is case-sensitive, unknown names are skipped, and the set merges
                // duplicates.
                if (Enum.TryParse<ContentType>(name, ignoreCase: false, out var contentType))
                    parsed.Add(contentType);
            }

            // With no recognised name the result falls back to Size, so an empty list shows
            // "Default = 5".
            return parsed.Count == 0
                ? nameof(ContentType.Size)
                : PlacementContentTypeResolver.ResolvePlacementContentType(ReadOnlySetHelper.Create(parsed)).ToString();
        }

        /// <summary>
        /// Length and Number default to 1, and InsulationThickness and SystemAbbreviation to 0.
        /// Every other name, recognised or not, defaults to 5.
        /// </summary>
        public static int DefaultFrequencyFor(string contentTypeName) => contentTypeName switch
        {
            nameof(ContentType.Length) => 1,
            nameof(ContentType.Number) => 1,
            nameof(ContentType.InsulationThickness) => 0,
            nameof(ContentType.SystemAbbreviation) => 0,
            nameof(ContentType.Size) => 5,
            nameof(ContentType.Elevation) => 5,
            nameof(ContentType.LiningThickness) => 5,
            _ => 5,
        };

        public static bool IsLengthContent(string contentTypeName)
        {
            // The comparison is ordinal and case-sensitive, in line with the case-sensitive parse
            // above.
            return string.Equals(contentTypeName, nameof(ContentType.Length), StringComparison.Ordinal);
        }

        public static bool IsSlopeContent(string contentTypeName)
        {
            return string.Equals(contentTypeName, nameof(ContentType.Slope), StringComparison.Ordinal);
        }
    }
}
