using System;

namespace Galvoto.Revit.Pipeline;

/// <summary>Whether the tagging run's changes are kept (assimilated) or undone.</summary>
public enum AtomicTaggingDecision
{
    Assimilate,
    RollBack
}

/// <summary>The one undo step a tagging run's transactions live in.</summary>
public interface IAtomicTaggingTransaction : IDisposable
{
    bool IsStarted { get; }

    void Start();

    void Assimilate();

    void RollBack();
}
