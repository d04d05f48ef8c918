/*
 * Runs or cancels one queued job of the work queue. An atomic move of the state from Queued to
 * Running decides whether Run or a cancellation wins, and the job's completion source receives the
 * result, the failure or the cancellation.
 */
using System.Runtime.CompilerServices;

namespace Galvoto.Revit.Runtime;

public sealed partial class RevitWorkQueue
{
    private sealed partial class Job<T>
    {
        public void ListenForCancellation()
        {
            if (!_cancellationToken.CanBeCanceled)
                return;

            // A token already cancelled runs Cancel here, before the registration is stored.
            var registration = _cancellationToken.Register(static state => ((Job<T>)state!).Cancel(), this);
            // The registration is boxed so it can be stored with one atomic compare-exchange; if
            // _registration is already set, the new registration is disposed at once.
            var box = new StrongBox<CancellationTokenRegistration>(registration);
            if (Interlocked.CompareExchange(ref _registration, box, null) is not null)
                registration.Dispose();
        }

        public override void Run()
        {
            // Only the caller that moves the state from Queued to Running runs the work; a call
            // that finds any other state returns without running it.
            if (Interlocked.CompareExchange(ref _state, Running, Queued) != Queued)
                return;

            var work = _work!;
            _work = null;
            StopListening();
            try
            {
                _completion.TrySetResult(work());
            }
            catch (OperationCanceledException exception) when (exception.CancellationToken == _cancellationToken)
            {
                _completion.TrySetCanceled(_cancellationToken);
            }
            catch (Exception exception)
            {
                _completion.TrySetException(exception);
            }
            finally
            {
                Volatile.Write(ref _state, Done);
            }
        }

        public override void Cancel()
        {
            // The completion is cancelled only when TryWithdraw returns true.
            if (TryWithdraw())
                _completion.TrySetCanceled(_cancellationToken);
        }
    }
}
