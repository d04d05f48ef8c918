using Autodesk.Revit.DB;
using Galvoto.Compute.Dimensioning;
using Galvoto.Revit.Adapters.Families;

namespace Galvoto.Revit.Dimensioning.Sections;

/// <summary>
/// Decides whether an element is a fan from the family and type names of its
/// <see cref="FamilyInstance"/> symbol. The answer is cached per type, so each type is classified once.
/// </summary>
internal sealed class SectionRevitFanClassifier
{
    private readonly SectionFanClassifier _classifier = new();
    /// <summary>
    /// The cache lasts as long as this instance. A type renamed after its first lookup keeps its
    /// earlier answer.
    /// </summary>
    private readonly Dictionary<long, bool> _byTypeId = new();

    public bool IsFan(Element element)
    {
        if (element is not FamilyInstance instance)
        {
            return false;
        }

        ElementId? typeId = element.GetTypeId();
        // Elements without a type use -1. They are classified again on every call and never
        // cached.
        long key = typeId?.GetIdValue() ?? -1;
        if (key != -1 && _byTypeId.TryGetValue(key, out bool known))
        {
            return known;
        }

        (string family, string type) = RevitTypeNames.Identity(instance.Symbol);
        bool fan = _classifier.IsFan(family, type);
        if (key != -1)
        {
            _byTypeId[key] = fan;
        }

        return fan;
    }
}
