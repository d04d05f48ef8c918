/*
 * Holds the config being edited together with the project snapshot it is checked against. It keeps
 * a validation report that is rebuilt from the current draft and the snapshot's facts after every
 * change. Changed fires only after the draft and the report have both been replaced, so a handler
 * always reads a consistent pair. The constructor validates once but raises no event.
 */
using System;

using Galvoto.Compute.Configuration;
using Galvoto.Compute.Configuration.Validation;
using Galvoto.Revit.Configuration;
using Galvoto.Revit.Validation;

namespace Galvoto.Revit.UI.ConfigEditor.Validation;

public sealed class DraftSession
{
    private TagMappingConfiguration _draft;
    private ProjectFacts _facts;
    private ProjectSnapshot _snapshot;
    private ValidationReport _report;

    public DraftSession(
        TagMappingConfiguration initialDraft,
        ProjectSnapshot snapshot,
        TagMappingPresetDomain domain = TagMappingPresetDomain.HVAC)
    {
        _draft = initialDraft ?? throw new ArgumentNullException(nameof(initialDraft));
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        Domain = domain;
        _facts = _snapshot.Facts;
        _report = ConfigValidator.Validate(_draft, _facts);
    }

    public TagMappingPresetDomain Domain { get; }

    public TagMappingConfiguration Draft => _draft;

    public ProjectFacts Facts => _facts;

    public ProjectSnapshot Snapshot => _snapshot;

    public ValidationReport Report => _report;

    public event EventHandler Changed;

    public void UpdateDraft(Func<TagMappingConfiguration, TagMappingConfiguration> mutation)
    {
        Guard.ThrowIfNull(mutation);

        // If the mutation throws or returns null, the draft and report are left as they were and
        // no event is raised.
        var next = mutation(_draft);
        if (next == null)
        {
            throw new InvalidOperationException("mutation returned null.");
        }

        _draft = next;
        _report = ConfigValidator.Validate(_draft, _facts);
        Changed?.Invoke(this, System.EventArgs.Empty);
    }

    public void ApplySnapshot(ProjectSnapshot snapshot)
    {
        // The null check runs before any field is set, so a null snapshot leaves the session
        // unchanged. The draft is kept and only re-validated against the new facts.
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _facts = _snapshot.Facts;
        _report = ConfigValidator.Validate(_draft, _facts);
        Changed?.Invoke(this, System.EventArgs.Empty);
    }
}
