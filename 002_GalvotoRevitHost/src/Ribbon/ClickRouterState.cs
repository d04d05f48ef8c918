using System.Threading;
using Galvoto.Revit.Host.CommandPack;

namespace Galvoto.Revit.Host.Ribbon
{
    internal static class ClickRouterState
    {
        /// <summary>
        /// Written only by PublishActivePack, after the pack's generation is assigned.
        /// </summary>
        public static LoadedCommandPack? ActivePack { get; set; }
        public static PendingGalvotoCommand? PendingCommand;
        /// <summary>
        /// Starts at 0, so the first published pack gets generation 1.
        /// </summary>
        private static long _nextGeneration;

        /// <summary>
        /// General click interlock. Exactly ONE Pack command may run at a
        /// time. 0 = not executing, 1 = a command is running.
        /// </summary>
        public static int IsCommandExecuting;

        /// <summary>
        /// Only one caller gets true until ExitCommandExecution resets the flag to 0.
        /// </summary>
        public static bool TryEnterCommandExecution() =>
            Interlocked.CompareExchange(ref IsCommandExecuting, 1, 0) == 0;

        /// <summary>
        /// True while a Pack command owns exclusive execution.
        /// </summary>
        public static bool IsCommandExecutionActive => Volatile.Read(ref IsCommandExecuting) != 0;

        public static LoadedCommandPack? PublishActivePack(LoadedCommandPack? pack)
        {
            // Cleared before the swap so a click queued for the old pack is not run under the new
            // one.
            Interlocked.Exchange(ref PendingCommand, null);
            if (pack is null)
            {
                ActivePack = null;
                return null;
            }

            // The generation is set before the pack is published, so readers never see the new
            // pack with an old generation.
            pack.AssignGeneration(Interlocked.Increment(ref _nextGeneration));
            ActivePack = pack;
            return pack;
        }

        public static void StorePendingCommand(LoadedCommandPack pack, string buttonId) =>
            Interlocked.Exchange(ref PendingCommand, new PendingGalvotoCommand(pack.Generation, buttonId));

        public static PendingGalvotoCommand? TakePendingCommand() =>
            Interlocked.Exchange(ref PendingCommand, null);

        public static void ClearPendingCommand() =>
            Interlocked.Exchange(ref PendingCommand, null);

        /// <summary>
        /// Called from the exclusive-run guard when a command exits. Drops
        /// the pending target so a later PostCommand cannot replay an old
        /// command, then releases the interlock.
        /// </summary>
        public static void ExitCommandExecution()
        {
            ClearPendingCommand();
            // Released after the clear. Clearing afterwards could wipe a click stored just after
            // the release.
            Interlocked.Exchange(ref IsCommandExecuting, 0);
        }
    }

    internal sealed record PendingGalvotoCommand(long Generation, string ButtonId);
}
