using Autodesk.Revit.DB;

namespace Galvoto.Revit.Pipeline;

/// <summary>Reads how a view shows Revit links and elements (hidden, halftone).</summary>
internal static partial class HalftoneOverrideReader
{
    /// <summary>
    /// The view whose Revit-link overrides apply to <paramref name="view"/>: its view template when
    /// it has one, otherwise the view itself.
    /// </summary>
    public static View ResolveLinksOverrideSource(Document document, View view)
    {
        var templateId = view.ViewTemplateId;
        return templateId is not null && templateId != ElementId.InvalidElementId && document.GetElement(templateId) is View template
            ? template
            : view;
    }
}
