// Stand-in for Revit's API (RevitAPIUI): the selection. Nobody clicks in the stand-in: the session is given a
// selection (stubs/Revit "select"), which is the current selection and also what the picks return, in order,
// each given element picked once. A pick with nothing (fitting) left is cancelled, as when the user presses Esc.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum ObjectType
{
    Element = 1,
    PointOnElement = 2,
    LinkedElement = 5,
}

public enum PickBoxStyle
{
    Crossing,
}

public interface ISelectionFilter
{
    bool AllowElement(Element elem);
    bool AllowReference(Reference reference, XYZ position);
}

public class PickedBox : APIObject
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
}

public class Selection : APIObject
{
    private readonly UIDocument _owner;
    private List<ElementId> _selected = new();
    private readonly List<GivenPick> _picks = new();

    internal Selection(UIDocument owner) => _owner = owner;

    public ICollection<ElementId> GetElementIds() => _selected.ToList();

    public void SetElementIds(ICollection<ElementId> elementIds) => _selected = elementIds.ToList();

    public void SetReferences(IList<Reference> references) =>
        _selected = references.Select(reference => reference.ElementId).Distinct().ToList();

    public Reference PickObject(ObjectType objectType, string statusPrompt) =>
        PickObject(objectType, null, statusPrompt);

    public Reference PickObject(ObjectType objectType, ISelectionFilter? selectionFilter, string statusPrompt)
    {
        Console.WriteLine($"[UI] pick {objectType}: {statusPrompt}");
        foreach (var pick in _picks)
        {
            var reference = pick.TryPick(_owner.Document, objectType, selectionFilter);
            if (reference is null) continue;
            _picks.Remove(pick);
            Console.WriteLine($"    -> {pick}");
            return reference;
        }

        throw Cancelled();
    }

    public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
        PickObjects(objectType, null, statusPrompt);

    public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter? selectionFilter, string statusPrompt)
    {
        Console.WriteLine($"[UI] pick {objectType}s: {statusPrompt}");
        var picked = new List<Reference>();
        foreach (var pick in _picks.ToList())
        {
            var reference = pick.TryPick(_owner.Document, objectType, selectionFilter);
            if (reference is null) continue;
            _picks.Remove(pick);
            picked.Add(reference);
        }

        if (picked.Count == 0) throw Cancelled();
        Console.WriteLine($"    -> {picked.Count} picked");
        return picked;
    }

    /// <summary>The box around the given elements that are left to pick; it uses them up.</summary>
    public PickedBox PickBox(PickBoxStyle style, string statusPrompt)
    {
        Console.WriteLine($"[UI] pick box ({style}): {statusPrompt}");
        var boxes = _picks
            .Where(pick => pick.LinkedId is null)
            .Select(pick => _owner.Document.GetElement(pick.Id)?.get_BoundingBox(null))
            .Where(box => box is not null)
            .ToList();
        _picks.Clear();
        if (boxes.Count == 0) throw Cancelled();
        var box = new PickedBox
        {
            Min = new XYZ(boxes.Min(b => b!.Min.X), boxes.Min(b => b!.Min.Y), boxes.Min(b => b!.Min.Z)),
            Max = new XYZ(boxes.Max(b => b!.Max.X), boxes.Max(b => b!.Max.Y), boxes.Max(b => b!.Max.Z)),
        };
        Console.WriteLine(FormattableString.Invariant($"    -> ({box.Min.X:0.###}, {box.Min.Y:0.###}) - ({box.Max.X:0.###}, {box.Max.Y:0.###})"));
        return box;
    }

    /// <summary>Sets what the user has selected and will pick: element ids, "link:element" for an element of a link.</summary>
    internal void Give(IEnumerable<GivenPick> picks)
    {
        _picks.Clear();
        _picks.AddRange(picks);
        _selected = _picks.Select(pick => pick.Id).Distinct().ToList();
    }

    private static Autodesk.Revit.Exceptions.OperationCanceledException Cancelled()
    {
        Console.WriteLine("    -> cancelled (nothing left to pick)");
        return new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
    }
}
