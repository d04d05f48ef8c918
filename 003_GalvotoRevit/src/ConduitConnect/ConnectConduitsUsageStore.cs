/*
 * Loads and saves the weekly Connect Conduits usage state as JSON through the shared weekly store.
 * It starts from an empty state when no saved state exists.
 */
using Galvoto.Compute.Usage;
using Galvoto.Revit.Telemetry;

namespace Galvoto.Revit.ConduitConnect
{
    /// <summary>Weekly app-private usage state used only for telemetry flushes.</summary>
    internal static class ConnectConduitsUsageStore
    {
        /// <summary>
        /// The telemetry recorder passes this name to the weekly helper, so both read and write one
        /// file.
        /// </summary>
        internal const string FileName = "connect-conduits-usage.json";

        public static WeeklyUsageStateDto LoadOrEmpty()
        {
            return WeeklyUsageJsonStore.LoadOrCreate<WeeklyUsageStateDto>(
                FileName,
                () => new WeeklyUsageStateDto());
        }

        public static void Save(WeeklyUsageStateDto state)
        {
            WeeklyUsageJsonStore.Save(FileName, state);
        }
    }
}
