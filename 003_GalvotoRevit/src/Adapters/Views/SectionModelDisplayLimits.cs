using Autodesk.Revit.DB;

namespace Galvoto.Revit.Adapters.Views;

/// <summary>Why the section model display limits could not be read.</summary>
public enum SectionModelDisplayLimitsFailure
{
    /// <summary>No failure.</summary>
    None,
    /// <summary>The view is not a Revit SectionView.</summary>
    NotSectionView,
    /// <summary>The section model crop is inactive.</summary>
    ModelCropInactive,
    /// <summary>The section model crop is split.</summary>
    SplitModelCrop,
    /// <summary>The model crop has an unsupported number of boundary loops.</summary>
    UnsupportedModelCropLoopCount,
    /// <summary>The model crop is not rectangular.</summary>
    NonRectangularModelCrop,
    /// <summary>Reading the crop failed.</summary>
    CropReadFailed,
}

/// <summary>Why the full plan-placement context could not be read.</summary>
public enum ViewPlacementContextFailure
{
    /// <summary>
    /// None is the zero value, so an unset failure field reads as no failure.
    /// </summary>
    None,
    /// <summary>
    /// The possible reasons the section limits could not be read are listed in
    /// SectionModelDisplayLimitsFailure.
    /// </summary>
    SectionModelDisplayLimitsUnavailable,
    AnnotationCropActiveUnsupported,
    AnnotationCropReadFailed,
    InvalidViewScale,
    ContextReadFailed,
}
