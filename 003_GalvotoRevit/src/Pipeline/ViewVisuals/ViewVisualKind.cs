namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>What a captured view visual came from.</summary>
public enum ViewVisualKind
{
    Model,
    Annotation,
    LinkedModel,
    LinkedAnnotation,
    ImportedCad,
    Other
}
