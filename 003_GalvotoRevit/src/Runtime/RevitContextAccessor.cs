/*
 * Holds the current command context in an AsyncLocal, so it follows the async flow that began a
 * scope rather than being shared process-wide. BeginScope installs a context and returns a scope
 * whose Dispose restores the context that was active before it. GetRequiredContext and
 * TryGetCurrentContext read it, and both check that the caller is on the thread that created the
 * context: the first throws and the second returns false, and both log a stack trace.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Autodesk.Revit.DB;
using Galvoto.Compute.Logging;

namespace Galvoto.Revit.Runtime;

public sealed class RevitContextAccessor : IRevitContextAccessor, IRevitContextScopeFactory
{
    private static readonly AsyncLocal<RevitCommandContextHolder?> Current = new();

    public IDisposable BeginScope(RevitCommandContext context)
    {
        Guard.ThrowIfNull(context, nameof(context));
        // Checked before Current changes, so an off-thread call leaves the existing context in
        // place.
        ThrowIfOffOwnerThread(context, nameof(BeginScope));

        var previous = Current.Value;
        Current.Value = new RevitCommandContextHolder(context);

        // Each scope restores only what it saw, so scopes must be disposed in reverse order. For
        // example, begin A, then begin B, then dispose A (which sets null), then dispose B (which
        // sets A): A is left active afterwards.
        return new RevitContextScope(previous);
    }

    public RevitCommandContext GetRequiredContext()
    {
        var context = Current.Value?.Context;
        if (context is not null)
        {
            ThrowIfOffOwnerThread(context, nameof(GetRequiredContext));
            return context;
        }

        throw new InvalidOperationException(
            "GetRequiredContext: no active Revit command context is available. " +
            "Begin a Revit context scope before calling adapter services.");
    }

    public bool TryGetCurrentContext(out RevitCommandContext? context)
    {
        var current = Current.Value?.Context;
        // Unlike GetRequiredContext, a context owned by another thread is reported as absent
        // instead of throwing.
        if (current is null || !current.IsOwnerThread)
        {
            if (current is not null)
                LogOffOwnerThread(current, nameof(TryGetCurrentContext));
            context = null;
            return false;
        }

        context = current;
        return true;
    }

    public static void ReleaseRuntimeReferencesForPackUnload()
    {
        // Clears only the value seen by the calling async flow; execution contexts captured
        // earlier keep their holder.
        Current.Value = null;
    }

    private static void ThrowIfOffOwnerThread(RevitCommandContext context, string caller)
    {
        if (context.IsOwnerThread)
            return;

        LogOffOwnerThread(context, caller);
        throw new InvalidOperationException(
            $"{caller}: the Revit context belongs to thread {context.OwnerThreadId} but was used on " +
            $"thread {Environment.CurrentManagedThreadId}. Revit work must run on Revit's thread (see RevitGateway).");
    }

    private static void LogOffOwnerThread(RevitCommandContext context, string caller)
    {
        Galvoto.Compute.Logging.Logger.Error(
            $"[RevitContext] {caller} on thread {Environment.CurrentManagedThreadId}; " +
            $"the context belongs to thread {context.OwnerThreadId}.{Environment.NewLine}" +
            $"{Environment.StackTrace}");
    }

    private sealed class RevitCommandContextHolder
    {
        public RevitCommandContextHolder(RevitCommandContext context)
        {
            Context = context;
        }

        public RevitCommandContext Context { get; }
    }

    private sealed class RevitContextScope : IDisposable
    {
        private readonly RevitCommandContextHolder? _previous;
        private bool _isDisposed;

        public RevitContextScope(RevitCommandContextHolder? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Later Dispose calls do nothing, so a scope restores its previous context at most
            // once.
            if (_isDisposed)
                return;

            Current.Value = _previous;
            _isDisposed = true;
        }
    }
}
