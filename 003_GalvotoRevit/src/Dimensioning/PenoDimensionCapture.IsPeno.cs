using Autodesk.Revit.DB;

namespace Galvoto.Revit.Dimensioning;

internal static partial class PenoDimensionCapture
{
    /// <summary>Whether the instance is a penetration device. The answer is kept per family type in <paramref name="bySymbol"/>.</summary>
    public static bool IsPeno(FamilyInstance instance, Dictionary<ElementId, bool> bySymbol)
    {
        var symbolId = instance.Symbol?.Id;
        if (symbolId is null)
        {
            return false;
        }

        if (!bySymbol.TryGetValue(symbolId, out var isPeno))
        {
            bySymbol[symbolId] = isPeno = Classify(instance) is not null;
        }

        return isPeno;
    }
}
