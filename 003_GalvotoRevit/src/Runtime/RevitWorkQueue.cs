/*
 * Serializes work onto one thread through three lanes of jobs: lane 0 is drained before lane 1,
 * and lane 1 before lane 2. Enqueue adds a job and, when no turn is pending, calls the requestTurn
 * callback. The host then calls RunNext, which runs one job through the around callback and asks
 * for another turn while work remains. Close rejects later jobs and cancels queued ones, and
 * CloseAsync also registers one last job that runs once the lanes are empty. Every flag and lane
 * is read and written under _gate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Galvoto.Revit.Runtime;

public sealed partial class RevitWorkQueue
{
    /// <summary>
    /// Must match the number of lane queues below; Enqueue uses it to reject lane values outside 0
    /// to 2.
    /// </summary>
    private const int LaneCount = 3;

    private readonly Action _requestTurn;
    private readonly Action<string, Action> _around;
    private readonly object _gate = new();
    private readonly Queue<Job>[] _lanes =
    [
        new Queue<Job>(),
        new Queue<Job>(),
        new Queue<Job>()
    ];
    private Job? _lastWork;
    private bool _lastWorkTaken;
    /// <summary>
    /// True while a turn has been requested but RunNext has not yet begun it, so a burst of Enqueue
    /// calls produces a single request.
    /// </summary>
    private bool _turnRequested;
    /// <summary>
    /// A RunNext that arrives while a job runs returns at once; the later AskForAnotherTurnIfNeeded
    /// call then requests a turn for the work it skipped.
    /// </summary>
    private bool _running;
    private bool _closed;

    public RevitWorkQueue(Action requestTurn, Action<string, Action> around)
    {
        _requestTurn = requestTurn ?? throw new ArgumentNullException(nameof(requestTurn));
        _around = around ?? throw new ArgumentNullException(nameof(around));
    }

    public Task<T> Enqueue<T>(string name, RevitWorkLane lane, Func<T> work, CancellationToken cancellationToken)
    {
        if (work is null)
            throw new ArgumentNullException(nameof(work));

        if ((int)lane < 0 || (int)lane >= LaneCount)
            throw new ArgumentOutOfRangeException(nameof(lane));

        // A token that is already canceled yields a canceled task without queuing anything or
        // asking for a turn.
        if (cancellationToken.IsCancellationRequested)
            return Task.FromCanceled<T>(cancellationToken);

        var job = new Job<T>(name, work, cancellationToken);
        job.ListenForCancellation();

        bool accepted;
        var askForTurn = false;

        lock (_gate)
        {
            // A job whose state has already left Queued is not added, and neither is any job after
            // Close; both are canceled below instead.
            accepted = !_closed && !job.IsFinished;
            if (accepted)
            {
                _lanes[(int)lane].Enqueue(job);
                // Only the first Enqueue since the last turn began requests a turn; for example,
                // three quick Enqueue calls lead to one requestTurn call.
                askForTurn = !_turnRequested;
                _turnRequested = true;
            }
        }

        if (!accepted)
        {
            job.Cancel();
        }
        else if (askForTurn)
        {
            _requestTurn();
        }

        return job.Task;
    }

    public void RunNext()
    {
        Job? job;

        lock (_gate)
        {
            // Cleared first, so work enqueued from this point on can request a fresh turn.
            _turnRequested = false;
            if (_running)
                return;

            // Lane work always comes before the last work, so CloseAsync's job runs only when the
            // lanes hold nothing runnable.
            job = DequeueWanted();
            if (job is null)
            {
                job = _lastWork;
                _lastWork = null;
            }

            if (job is null)
                return;

            _running = true;
        }

        try
        {
            // The calls below only affect the job if its state is still Queued afterwards. If so,
            // an exception thrown by around becomes the task's exception; otherwise the task fails
            // with a "was not run" error.
            _around(job.Name, job.Run);
        }
        catch (Exception exception)
        {
            job.FailIfNotStarted(exception);
        }
        finally
        {
            job.FailIfNotStarted(new InvalidOperationException($"Revit work '{job.Name}' was not run."));
            // Runs even when around throws, so _running is always cleared and any remaining work
            // gets another turn.
            AskForAnotherTurnIfNeeded();
        }
    }

    public void Close() => Close(lastWork: null);

    public Task CloseAsync(string name, Action lastWork)
    {
        if (lastWork is null)
            throw new ArgumentNullException(nameof(lastWork));

        var finalJob = new Job<bool>(
            name,
            () =>
            {
                lastWork();
                return true;
            },
            CancellationToken.None);

        // A second CloseAsync throws from Close, but an earlier plain Close still leaves room for
        // one last job.
        Close(finalJob);
        return finalJob.Task;
    }

    private void Close(Job? lastWork)
    {
        var abandoned = new List<Job>();
        var askForTurn = false;

        lock (_gate)
        {
            if (lastWork is not null)
            {
                // Thrown before anything is changed, so a rejected second last job leaves the
                // queue as it was.
                if (_lastWorkTaken)
                    throw new InvalidOperationException("The queue already has its last work.");

                _lastWorkTaken = true;
                _lastWork = lastWork;
                askForTurn = !_turnRequested;
                _turnRequested = true;
            }

            _closed = true;
            foreach (var lane in _lanes)
            {
                abandoned.AddRange(lane);
                lane.Clear();
            }
        }

        // Jobs are collected under the lock and canceled only after it is released.
        foreach (var job in abandoned)
        {
            job.Cancel();
        }

        if (askForTurn)
            _requestTurn();
    }

    private Job? DequeueWanted()
    {
        foreach (var lane in _lanes)
        {
            while (lane.Count > 0)
            {
                var job = lane.Dequeue();
                // Entries whose state is no longer Queued are discarded rather than run.
                if (!job.IsFinished)
                    return job;
            }
        }

        return null;
    }

    private void AskForAnotherTurnIfNeeded()
    {
        bool askForTurn;

        lock (_gate)
        {
            _running = false;
            // Lanes may still hold jobs that are no longer Queued, so this can request a turn that
            // finds nothing to run; RunNext then returns without work.
            askForTurn = !_turnRequested && HasQueuedWork();
            if (askForTurn)
                _turnRequested = true;
        }

        if (askForTurn)
            _requestTurn();
    }

    /// <summary>
    /// Only called with _gate held.
    /// </summary>
    private bool HasQueuedWork()
    {
        if (_lastWork is not null)
            return true;

        foreach (var lane in _lanes)
        {
            if (lane.Count > 0)
                return true;
        }

        return false;
    }

    private abstract class Job
    {
        protected Job(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public abstract bool IsFinished { get; }

        public abstract void Run();

        public abstract void FailIfNotStarted(Exception exception);

        public abstract void Cancel();
    }

    private sealed partial class Job<T> : Job
    {
        private const int Queued = 0;
        private const int Running = 1;
        private const int Done = 2;

        private readonly CancellationToken _cancellationToken;
        private readonly TaskCompletionSource<T> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Func<T>? _work;
        private StrongBox<CancellationTokenRegistration>? _registration;
        /// <summary>
        /// TryWithdraw moves Queued to Done by compare-exchange, so at most one caller withdraws a
        /// given job.
        /// </summary>
        private int _state = Queued;

        public Job(string name, Func<T> work, CancellationToken cancellationToken)
            : base(name)
        {
            _work = work;
            _cancellationToken = cancellationToken;
        }

        public Task<T> Task => _completion.Task;

        /// <summary>
        /// Any state other than Queued counts, including Running, so callers treat a started job
        /// the same as a completed one.
        /// </summary>
        public override bool IsFinished => Volatile.Read(ref _state) != Queued;

        public override void FailIfNotStarted(Exception exception)
        {
            if (TryWithdraw())
                _completion.TrySetException(exception);
        }

        private bool TryWithdraw()
        {
            if (Interlocked.CompareExchange(ref _state, Done, Queued) != Queued)
                return false;

            // Drops the delegate, and anything it captured, once the job has been withdrawn.
            _work = null;
            StopListening();
            return true;
        }

        private void StopListening()
        {
            // The exchange is atomic, so only one caller receives the real registration and
            // disposes it; a repeated call receives the NotListening sentinel and does nothing.
            var registration = Interlocked.Exchange(ref _registration, NotListening);
            if (registration is not null && !ReferenceEquals(registration, NotListening))
                registration.Value.Dispose();
        }

        /// <summary>
        /// A shared non-null sentinel that marks listening as stopped.
        /// </summary>
        private static readonly StrongBox<CancellationTokenRegistration> NotListening = new();
    }
}
