/*
 * Checks RevitWorkQueue's lane order and its handling of cancelled and failing work. Four items
 * are enqueued and the queue is pumped by hand with RunNext, so no Revit event is involved.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galvoto.Revit.Runtime;
using Xunit;

namespace Galvoto.Revit.Tests;

public sealed class RevitWorkQueueTests
{
    [Fact]
    public async Task Queue_runs_interactive_work_first_and_never_runs_cancelled_work()
    {
        var ran = new List<string>();
        // The second delegate just invokes each body, so every item runs on the test thread inside
        // RunNext.
        var queue = new RevitWorkQueue(() => { }, (_, body) => body());
        using var cancel = new CancellationTokenSource();

        var background = queue.Enqueue("background", RevitWorkLane.Background, () => { ran.Add("background"); return 1; }, CancellationToken.None);
        var dropped = queue.Enqueue("dropped", RevitWorkLane.Visible, () => { ran.Add("dropped"); return 2; }, cancel.Token);
        var interactive = queue.Enqueue("interactive", RevitWorkLane.Interactive, () => { ran.Add("interactive"); return 3; }, CancellationToken.None);
        var failing = queue.Enqueue<int>("failing", RevitWorkLane.Background, () => throw new InvalidOperationException("boom"), CancellationToken.None);
        // The token is cancelled after enqueueing but before any RunNext, so the dropped item has
        // to be skipped when its turn comes, not refused at Enqueue.
        cancel.Cancel();
        for (var turn = 0; turn < 4; turn++) queue.RunNext();

        // Interactive runs ahead of the background item even though background was enqueued first.
        // The failing item throws before adding, so it never appears here.
        Assert.Equal(["interactive", "background"], ran);
        Assert.Equal((3, 1), (await interactive, await background));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dropped);
        Assert.Equal("boom", (await Assert.ThrowsAsync<InvalidOperationException>(() => failing)).Message);
    }
}
