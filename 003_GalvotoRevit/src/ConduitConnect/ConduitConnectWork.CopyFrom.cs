using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace Galvoto.Revit.ConduitConnect;

internal static partial class ConduitConnectWork
{
    /// <summary>Gives a new run the size of the conduit it continues: a created conduit starts at its type's default diameter.</summary>
    internal static void CopyFrom(Conduit source, Conduit target)
    {
        var diameter = source.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
        var copy = target.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
        if (diameter is { HasValue: true } && copy is { IsReadOnly: false })
        {
            copy.Set(diameter.AsDouble());
        }
    }
}
