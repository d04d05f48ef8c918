using Autodesk.Revit.DB;

using Galvoto.Compute.Dimensioning;
using Galvoto.Compute.Elements;
using Galvoto.Compute.Placement;

namespace Galvoto.Revit.Dimensioning;

/// <summary>A snapshot of the Revit footprint — the target an adapter still needs to resolve, each key's Revit handle, and the references the view's existing dimensions already put on the elements.</summary>
/// <remarks>The same element can be offered as several targets,
/// so the capture reads the whole view's references and keeps every path already on the element rather than the first one found.</remarks>
internal sealed record DimensionTargetCapture(
    IReadOnlyList<DimensionTarget> Targets,
    IReadOnlyDictionary<DimensionTargetKey, Reference> References,
    IReadOnlySet<(DimensionTargetKey Target, ElementKey Element)> ExistingPairs)
{
    /// <summary>The planner's own id for every offered target — the element's own id for a whole-element target,
    /// and otherwise a negative one taken from the target's place in element and reference order.</summary>
    internal IReadOnlyDictionary<DimensionTargetKey, long> PlannerIds { get; } = Targets
        .OrderBy(t => t.Key.Element)
        .ThenBy(t => t.Key.ReferenceIndex)
        .Select((t, i) => (t.Key, Id: t.Kind is DimensionTargetKind.Grid ? t.Key.Element.ElementId : -(1L + i)))
        .ToDictionary(t => t.Key, t => t.Id);

    /// <summary>Reads the offered targets, their references, and the pairs the view's existing dimensions already cover.</summary>
    internal static DimensionTargetCapture Read(
        Document host,
        ViewPlan view,
        ViewCoordinateFrame frame,
        DimensionReferenceChoices choices,
        ICollection<(long Owner, long Element)>? drawn = null)
    {
        var additions = (choices.Grids is null
            ? Array.Empty<(DimensionTarget Target, Reference Reference)>()
            : VisibleGridReader.Read(host, view, frame, choices.Grids!))
            .Concat(VisibleBuildingReferences.Read(host, view, frame, choices.Walls, choices.Columns, drawn))
            .ToArray();

        // ToDictionary throws on a repeated key, so grid and building targets must never share a
        // DimensionTargetKey.
        var referenceByKey = additions.ToDictionary(
            a => a.Target.Key,
            a => a.Reference);

        // Key each target by its stable reference path, so a reference is matched by what it denotes
        // rather than by enumeration order.
        var byElement = additions.ToLookup(a => a.Target.Key.Element);
        // Several targets on one element can share a path, so a path maps to a group of keys
        // rather than to one key.
        var byPath = additions.ToLookup(
            a => (a.Target.Key.Element, Path: PathOf(a.Reference, host, a.Target.Kind)),
            a => a.Target.Key);

        // Pair each offered target an existing dimension references with every element on that
        // dimension that is not offered.
        var existing = new HashSet<(DimensionTargetKey, ElementKey)>();
        foreach (var (dimension, references) in DrawnViewDimensions.Read(host, view))
        {
            // These are the elements on the dimension that are not offered; each is paired below
            // with the offered targets on the same dimension.
            var ours = references
                .Select(ElementOf)
                .Where(k => !byElement.Contains(k))
                .ToArray();
            foreach (var reference in references)
            {
                // The lookup yields an empty group for an element that is not offered, so such
                // references are skipped.
                var counterparts = byElement[ElementOf(reference)];
                if (!counterparts.Any())
                    continue;

                // The path is built with the kind of the first target offered on that element.
                var representation = counterparts.First().Target;
                // A whole-element target has no path to match, so only its own key is paired.
                var candidateKeys = representation.Kind is not DimensionTargetKind.Grid
                    ? byPath[(representation.Key.Element, PathOf(reference, host, representation.Kind))]
                    : new[] { representation.Key };

                // The set drops pairs repeated across dimensions.
                foreach (var key in candidateKeys)
                    foreach (var ourElement in ours)
                        existing.Add((key, ourElement));
            }
        }

        return new(
            additions.Select(a => a.Target).ToArray(),
            referenceByKey,
            ReadOnlySetHelper.Create(existing));
    }

    /// <summary>A reference's stable representation, with the link instance's own id left out.</summary>
    /// <remarks>For a column face the trailing surface marker is dropped as well, so a face and the
    /// reference an existing dimension holds on it spell the same path.</remarks>
    private static string PathOf(Reference reference, Document host, DimensionTargetKind kind)
    {
        const string linkMarker = ":RVTLINK/";
        const string surfaceSuffix = ":SURFACE";

        var path = reference.ConvertToStableRepresentation(host);
        var link = path.IndexOf(linkMarker, StringComparison.Ordinal);
        if (link >= 0)
        {
            // Removes the id between the marker's slash and the next colon, so "a:RVTLINK/7:b"
            // becomes "a:RVTLINK:b". With no colon after it, the path is left as it is.
            var end = path.IndexOf(':', link + linkMarker.Length);
            if (end > link)
            {
                var start = link + linkMarker.Length - 1;
                path = path.Remove(start, end - start);
            }
        }

        if (kind is not DimensionTargetKind.ColumnFace || !path.EndsWith(surfaceSuffix, StringComparison.Ordinal))
            return path;

        return path.Substring(0, path.Length - surfaceSuffix.Length);
    }

    /// <summary>The host element a reference names, or the linked element it points to through a link instance.</summary>
    internal static ElementKey ElementOf(Reference reference)
    {
        // An invalid linked id means a host reference. Otherwise ElementId is the link instance
        // and LinkedElementId is the element inside the link.
        if (reference.LinkedElementId == ElementId.InvalidElementId)
            return ElementKey.Host(reference.ElementId.GetIdValue());

        return ElementKey.Linked(reference.ElementId.GetIdValue(), reference.LinkedElementId.GetIdValue());
    }
}
