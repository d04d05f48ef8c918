/*
 * Lazily pairs each dimension element in a view with its references as an array, filtering while
 * the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Galvoto.Revit.Dimensioning;

/// <summary>
/// Reads the dimensions in a view along with their reference arrays.
/// </summary>
internal static class DrawnViewDimensions
{
    /// <summary>
    /// Yields each dimension in the view together with its reference array.
    /// Elements clipped out of the view and dimensions whose references cannot
    /// be read or are null are dropped.
    /// </summary>
    public static IEnumerable<(Dimension Dim, Reference[] Refs)> Read(Document document, View view)
    {
        // Because this is an iterator, the collector is built and run only on first enumeration,
        // so errors here surface then.
        var collector = new FilteredElementCollector(document, view.Id)
            .OfClass(typeof(Dimension))
            .WhereElementIsNotElementType();

        foreach (var elem in collector.Cast<Dimension>())
        {
            if (elem.get_BoundingBox(view) == null) continue; // element not visible in view

            ReferenceArray refs;
            // Only Revit's ApplicationException is caught, which skips that dimension; any other
            // exception ends the enumeration.
            try { refs = elem.References; }
            catch (global::Autodesk.Revit.Exceptions.ApplicationException) { continue; }

            if (refs == null) continue;

            // ToArray copies the references, so callers get a plain array.
            yield return (elem, refs.Cast<Reference>().ToArray());
        }
    }
}
