using Autodesk.Revit.DB;

namespace System;

/// <summary>
/// One place between the pack and the Revit API members whose form changed across Revit
/// versions: element id values, tag rotation and leaders, category and parameter type ids.
/// </summary>
public static class RevitApiCompatibilityExtensions
{
    public static long GetIdValue(this ElementId id) => id.Value;

    public static ElementId CreateElementId(this long value) => new(value);

    public static ElementId CreateElementId(this BuiltInCategory category) => new(category);

    public static BuiltInCategory GetBuiltInCategory(this Category category) => (BuiltInCategory)category.Id.Value;

    public static bool AllowsVisibilityControl(this Category category, View view) => category.get_AllowsVisibilityControl(view);

    public static ICollection<ElementId> GetTaggedLocalElementIdsCompat(this IndependentTag tag) => tag.GetTaggedLocalElementIds();

    /// <summary>The tag's rotation in radians; a tag without a free angle reads from its orientation.</summary>
    public static double GetRotationAngleOrAxis(this IndependentTag tag)
    {
        try
        {
            return tag.RotationAngle;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return tag.TagOrientation == TagOrientation.Vertical ? Math.PI / 2 : 0d;
        }
    }

    public static bool TrySetRotationAngle(this IndependentTag tag, double angle)
    {
        try
        {
            tag.RotationAngle = angle;
            return true;
        }
        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Frees the leader end and puts end (and elbow, when given) on every tagged reference.</summary>
    public static void SetFreeLeaderGeometry(this IndependentTag tag, XYZ leaderEnd, XYZ? leaderElbow)
    {
        tag.LeaderEndCondition = LeaderEndCondition.Free;
        foreach (var reference in tag.GetTaggedReferences())
        {
            tag.SetLeaderEnd(reference, leaderEnd);
            if (leaderElbow is not null)
                tag.SetLeaderElbow(reference, leaderElbow);
        }
    }

    /// <summary>The spec type id of the definition (e.g. "autodesk.spec.aec:length-2.0.0"); null when it has none.</summary>
    public static string? TryGetDefinitionDataTypeId(Definition definition)
    {
        try
        {
            var typeId = definition?.GetDataType()?.TypeId;
            return string.IsNullOrEmpty(typeId) ? null : typeId;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }

    /// <summary>The unit the parameter's value is shown in; null for a parameter without units.</summary>
    public static string? TryGetParameterUnitTypeId(Document document, Parameter parameter)
    {
        try
        {
            var typeId = parameter?.GetUnitTypeId()?.TypeId;
            return string.IsNullOrEmpty(typeId) ? null : typeId;
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            return null;
        }
    }
}
