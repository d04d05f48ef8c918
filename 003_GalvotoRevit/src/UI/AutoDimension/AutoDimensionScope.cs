namespace Galvoto.Revit.UI.AutoDimension
{
    /// <summary>What the Auto Dimension dialog asked to dimension.</summary>
    public enum AutoDimensionScope
    {
        PickedElements,
        WholeView,
    }
}
