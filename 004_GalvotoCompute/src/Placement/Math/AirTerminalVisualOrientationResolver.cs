namespace Galvoto.Compute.Placement.Math;

/// <summary>
/// Resolves the final tag frame after comparing the two normalized rotation
/// candidates. The frame with the smaller vertical component wins, using the
/// readable direction resolved by PlacementSemanticFrameResolver.
/// </summary>
public static class AirTerminalVisualOrientationResolver
{
    private const double TieTolerance = 1e-9;

    public static (Vector2D PrimaryAxis, Vector2D NormalAxis, bool SelectedMainCandidate)
        ResolveFinalTagFrame(
            Vector2D elementPrimaryAxis,
            Vector2D screenRightAxis,
            Vector2D screenUpAxis)
    {
        var mainAxis = elementPrimaryAxis.Normalize();
        var offsetAxis = mainAxis.Rotate90CCW();

        var mainNormalized = PlacementSemanticFrameResolver.NormalizeReadableModelAxisInView(
            mainAxis, screenRightAxis, screenUpAxis);
        var offsetNormalized = PlacementSemanticFrameResolver.NormalizeReadableModelAxisInView(
            offsetAxis, screenRightAxis, screenUpAxis);

        double mainVertical = System.Math.Abs(mainNormalized.ReadableVisualAxis.Y);
        double offsetVertical = System.Math.Abs(offsetNormalized.ReadableVisualAxis.Y);
        // The candidate that looks less vertical on screen wins. Ties within 1e-9 keep the main
        // axis, so rounding noise cannot flip the choice.
        bool selectedMainCandidate = mainVertical <= offsetVertical + TieTolerance;

        var selected = selectedMainCandidate
            ? mainNormalized.ReadableModelAxis
            : offsetNormalized.ReadableModelAxis;

        // The normal is always the selected axis turned counter-clockwise.
        return (selected, selected.Rotate90CCW(), selectedMainCandidate);
    }
}
