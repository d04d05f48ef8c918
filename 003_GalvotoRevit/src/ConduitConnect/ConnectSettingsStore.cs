using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Galvoto.Compute.Conduit.Join;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.ConduitConnect
{
    /// <summary>
    /// Remembers the last-used options (per size and per case), so the next run
    /// opens with what the designer last chose. One flat key=value file, no
    /// dependencies - it holds a few numbers.
    /// </summary>
    internal static class ConnectSettingsStore
    {
        private static string FilePath =>
            Path.Combine(TrailPaths.AppDataDirectory, "conduit-connect-settings.txt");

        internal static RememberedJoinOptions Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return FromLines(File.ReadAllLines(FilePath));
                }
            }
            catch (Exception loadException)
            {
                Logger.Warn("Connect Conduits: could not read " + FilePath + ", using defaults. "
                    + loadException.Message);
            }

            return new RememberedJoinOptions();
        }

        /// <summary>
        /// Lines without '=' are skipped. A line splits only at its first '=', so a value may
        /// itself contain '='. Keys and values are trimmed, a later duplicate key overwrites an
        /// earlier one, and unknown keys are ignored.
        /// </summary>
        internal static RememberedJoinOptions FromLines(IEnumerable<string> lines)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    values[parts[0].Trim()] = parts[1].Trim();
                }
            }

            Dictionary<int, double> radii = new Dictionary<int, double>();
            foreach (KeyValuePair<string, string> item in values)
            {
                int size;
                // "radius." is 7 characters, so "radius.25=..." yields size 25. Non-integer and
                // non-positive sizes are dropped.
                if (item.Key.StartsWith("radius.", StringComparison.Ordinal)
                    && int.TryParse(item.Key.Substring(7), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out size)
                    && size > 0)
                {
                    // An out-of-range radius is dropped rather than clamped, so that size has no
                    // remembered radius.
                    double? radius = Number(item.Value, JoinLimits.RadiusMm);
                    if (radius.HasValue)
                    {
                        radii[size] = radius.Value;
                    }
                }
            }

            // A case is added only when all of its values parse and fall within their limits. A
            // missing or out-of-range value leaves the whole case out of LastByCase.
            Dictionary<JoinCase, JoinOptions> last = new Dictionary<JoinCase, JoinOptions>();
            double? offsetAngle = Number(values, "ParallelOffset.angle", JoinLimits.OffsetAngleDeg);
            if (offsetAngle.HasValue)
            {
                // Radius is the fallback only: a refused case is never written, and the
                // radius by size above is the shared source of truth on the next open.
                last[JoinCase.ParallelOffset] = new ParallelOffsetOptions
                {
                    RadiusMm = 0,
                    OffsetAngleDeg = offsetAngle.Value,
                };
            }

            RiserRoute? route = Choice<RiserRoute>(values, "Riser.route");
            if (route.HasValue)
            {
                double? slope = Number(values, "Riser.slope", JoinLimits.RiserSlopeDeg);
                double? turn = Number(values, "Riser.turn", JoinLimits.RiserTurnDeg);
                if (slope.HasValue && turn.HasValue)
                {
                    last[JoinCase.Riser] = new RiserOptions
                    {
                        // Radius is the fallback only: a refused case is never written,
                        // and the radius by size above is the shared source of truth.
                        RadiusMm = 0,
                        Route = route.Value,
                        SlopeDeg = slope.Value,
                        TurnDeg = turn.Value,
                        // Reach is a per-run offset, so it is not a remembered setting.
                        ReachMm = 0,
                    };
                }
            }

            KinkRoute? kinkRoute = Choice<KinkRoute>(values, "Kink.route");
            if (kinkRoute.HasValue)
            {
                double? kinkSlope = Number(values, "Kink.slope", JoinLimits.KinkSlopeDeg);
                double? kinkSetback = Number(values, "Kink.setback", JoinLimits.KinkSetbackMm);
                if (kinkSlope.HasValue && kinkSetback.HasValue)
                {
                    last[JoinCase.Kink] = new KinkOptions
                    {
                        RadiusMm = 0,
                        Route = kinkRoute.Value,
                        SlopeDeg = kinkSlope.Value,
                        SetbackMm = kinkSetback.Value,
                    };
                }
            }

            double? skewReach = Number(values, "SlopedSkew.reach", JoinLimits.SkewReachMm);
            if (skewReach.HasValue)
            {
                last[JoinCase.SlopedSkew] = new SlopedSkewOptions
                {
                    RadiusMm = 0,
                    ReachMm = skewReach.Value,
                };
            }

            return new RememberedJoinOptions { RadiusBySizeMm = radii, LastByCase = last };
        }

        /// <summary>
        /// Starts from copies of the previous maps, so sizes and cases not touched by this run are
        /// written back unchanged. The size key is the rounded diameter, e.g. 25.4 mm is stored as
        /// "radius.25". A refused run has no detection and never updates a radius.
        /// </summary>
        internal static void Save(RememberedJoinOptions previous, JoinPlan chosen, double diameterMm)
        {
            // Radius is shared across cases and kept per size; it is only taken from
            // a recognised case.
            Dictionary<int, double> radii = previous.RadiusBySizeMm.ToDictionary(pair => pair.Key, pair => pair.Value);
            Dictionary<JoinCase, JoinOptions> last =
                previous.LastByCase.ToDictionary(pair => pair.Key, pair => pair.Value);
            if (chosen.Detection is not null)
            {
                radii[(int)Math.Round(diameterMm)] = chosen.Options.RadiusMm;
            }

            // Replaces any earlier entry for this case. The switch below decides which fields
            // reach the file.
            last[chosen.Detection.Case] = chosen.Options;

            List<string> lines = new List<string>();
            foreach (KeyValuePair<int, double> item in radii)
            {
                lines.Add(Line("radius." + item.Key, item.Value));
            }

            // An options type with no matching case below writes no line.
            foreach (JoinOptions options in last.Values)
            {
                switch (options)
                {
                    case ParallelOffsetOptions parallel:
                        lines.Add(Line("ParallelOffset.angle", parallel.OffsetAngleDeg));
                        break;
                    case RiserOptions riser:
                        // The enum is written by name, and Choice reads it back with a
                        // case-sensitive parse.
                        lines.Add("Riser.route=" + riser.Route);
                        lines.Add(Line("Riser.slope", riser.SlopeDeg));
                        lines.Add(Line("Riser.turn", riser.TurnDeg));
                        // ReachMm is a run option, not remembered.
                        break;
                    case KinkOptions kink:
                        lines.Add("Kink.route=" + kink.Route);
                        lines.Add(Line("Kink.slope", kink.SlopeDeg));
                        lines.Add(Line("Kink.setback", kink.SetbackMm));
                        break;
                    case SlopedSkewOptions skew:
                        lines.Add(Line("SlopedSkew.reach", skew.ReachMm));
                        break;
                }
            }

            // A failed write is logged and not thrown, so the command carries on.
            try
            {
                Directory.CreateDirectory(TrailPaths.AppDataDirectory);
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception saveException)
            {
                Logger.Warn("Connect Conduits: could not save " + FilePath + ". "
                    + saveException.Message);
            }
        }

        private static string Line(string key, double value)
        {
            // Invariant formatting writes "1.5" rather than "1,5" under comma-decimal cultures,
            // which matches the invariant parse in Number.
            return FormattableString.Invariant($"{key}={value}");
        }

        private static double? Number(IDictionary<string, string> values, string key, Limit limit)
        {
            return values.TryGetValue(key, out string? text) ? Number(text, limit) : null;
        }

        private static double? Number(string text, Limit limit)
        {
            // Both limits are inclusive, and text that fails to parse gives null just as an
            // out-of-range value does.
            return double.TryParse(text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out double parsed)
                && !double.IsNaN(parsed)
                && parsed >= limit.Min
                && parsed <= limit.Max
                    ? parsed
                    : (double?)null;
        }

        private static T? Choice<T>(IDictionary<string, string> values, string key)
            where T : struct, Enum
        {
            // Enum.TryParse also accepts numeric text such as "7". IsDefined rejects values that
            // have no named member.
            return values.TryGetValue(key, out string? text)
                && Enum.TryParse(text, out T parsed)
                && Enum.IsDefined(typeof(T), parsed)
                    ? parsed
                    : (T?)null;
        }
    }
}
