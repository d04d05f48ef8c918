/*
 * Re-reads the live Revit view through the context accessor rather than relying only on the
 * snapshot, because the active view may have changed since the snapshot was taken. The live
 * section goes to RevitViewContextReader. Any failure reason from that read is mapped by
 * DescribeFailure to a reason and remediation, which Block wraps in a single issue. Every path
 * yields at most one issue.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Galvoto.Revit.Adapters.Documents;
using Galvoto.Revit.Adapters.Views;
using Galvoto.Revit.Runtime;

namespace Galvoto.Revit.Healthcheck.Checks;

/// <summary>
/// Blocks Auto Tag when the active section's placement context cannot be read.
/// </summary>
public sealed class SupportedSectionConfigurationCheck : IHealthcheck
{
    /// <summary>
    /// Supplies the live Revit context. The constructor rejects null, so Run calls it without
    /// checking.
    /// </summary>
    private readonly IRevitContextAccessor _contextAccessor;

    public SupportedSectionConfigurationCheck(IRevitContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor ?? throw new ArgumentNullException(nameof(contextAccessor));
    }

    public string Name => nameof(SupportedSectionConfigurationCheck);

    public IEnumerable<HealthcheckIssue> Run(
        ActiveDocumentSnapshot documentSnapshot,
        ActiveViewSnapshot activeViewSnapshot)
    {
        // Only sections are validated. With no document, or with any other view kind, the check
        // yields nothing.
        if (!documentSnapshot.Exists || activeViewSnapshot.Kind != RevitViewKind.Section)
            yield break;

        View? section = null;
        string? contextReadFailure = null;
        // The read is wrapped so that any exception becomes a Block carrying its message instead
        // of escaping the iterator. C# forbids yield inside a try that has a catch, which is why
        // the message is captured and reported after the try.
        try { section = _contextAccessor.GetRequiredContext().ActiveView; }
        catch (Exception ex) { contextReadFailure = ex.Message; }

        if (contextReadFailure != null)
        {
            yield return Block(activeViewSnapshot,
                $"the active Revit view could not be read ({contextReadFailure})",
                "Close and reopen the section view, then try again.");
            yield break;
        }

        // A null view also fails this comparison, so a missing active view is reported as a
        // changed view.
        if (section?.ViewType != ViewType.Section)
        {
            yield return Block(activeViewSnapshot,
                "the active view changed before its section configuration could be validated",
                "Reactivate the section view and try again.");
            yield break;
        }

        var placementContext = RevitViewContextReader.ReadSectionPlacementContext(section);

        // A non-null context means the section is usable, and no issue is produced.
        if (placementContext.Context != null)
            yield break;

        var (reason, remediation) = DescribeFailure(placementContext);

        yield return Block(activeViewSnapshot, reason, remediation);
    }

    /// <summary>
    /// Model-display-limit failures carry a nested reason and get their own switch. Every other
    /// failure maps from the top-level enum. Unrecognised values in either switch fall through to a
    /// generic wording rather than throwing.
    /// </summary>
    private static (string Reason, string Remediation) DescribeFailure(
        ViewPlacementContextReadResult result)
    {
        if (result.Failure == ViewPlacementContextFailure.SectionModelDisplayLimitsUnavailable)
        {
            return result.ModelDisplayLimitsFailure switch
            {
                SectionModelDisplayLimitsFailure.ModelCropInactive => (
                    "its model crop is inactive",
                    "Enable Crop View for the section and try again."),
                SectionModelDisplayLimitsFailure.SplitModelCrop => (
                    "its model crop uses split regions",
                    "Remove the crop split or use an unsplit rectangular section and try again."),
                SectionModelDisplayLimitsFailure.UnsupportedModelCropLoopCount => (
                    "its model crop does not contain exactly one supported loop",
                    "Use one unsplit rectangular model crop and try again."),
                SectionModelDisplayLimitsFailure.NonRectangularModelCrop => (
                    "its model crop is not a supported rectangle",
                    "Reset the section to a rectangular model crop and try again."),
                SectionModelDisplayLimitsFailure.CropReadFailed => (
                    "its model crop or depth range could not be read",
                    "Reset the section crop and far clip, then try again."),
                SectionModelDisplayLimitsFailure.NotSectionView => (
                    "Revit no longer reports the active view as a section",
                    "Reactivate the section view and try again."),
                _ => (
                    "its model display limits are unavailable",
                    "Use an active, unsplit rectangular model crop and try again.")
            };
        }

        return result.Failure switch
        {
            ViewPlacementContextFailure.AnnotationCropActiveUnsupported => (
                "its annotation crop is active, which is not yet supported",
                "Turn off Annotation Crop for the section and try again."),
            ViewPlacementContextFailure.AnnotationCropReadFailed => (
                "its annotation-crop state could not be read",
                "Check the section annotation-crop settings and try again."),
            ViewPlacementContextFailure.InvalidViewScale => (
                "its view scale is invalid",
                "Set a valid section scale and try again."),
            ViewPlacementContextFailure.ContextReadFailed => (
                "its coordinate frame could not be read",
                "Recreate or reopen the section view and try again."),
            _ => (
                "its placement context is unavailable",
                "Check the section crop and view settings, then try again.")
        };
    }

    /// <summary>
    /// Every issue from this check is a Block whose message reads as a full sentence. For example,
    /// with view name Section 1 and the crop-inactive reason, it reads: Auto Tag can't run in the
    /// section 'Section 1' because its model crop is inactive.
    /// </summary>
    private static HealthcheckIssue Block(
        ActiveViewSnapshot view,
        string reason,
        string remediation)
    {
        return new HealthcheckIssue(
            CheckSeverity.Block,
            $"Auto Tag can't run in the section '{view.ViewName}' because {reason}.",
            remediation);
    }
}
