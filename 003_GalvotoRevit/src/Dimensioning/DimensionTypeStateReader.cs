using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Galvoto.Compute.Dimensioning;
using Galvoto.Revit.Dimensioning.Sections;
using Galvoto.Revit.Pipeline;

namespace Galvoto.Revit.Dimensioning
{
    /// <summary>
    /// Classifies each of the three dimension kinds present in the view.
    /// </summary>
    internal static class DimensionTypeStateReader
    {
        /// <summary>
        /// The states of the view's duct, pipe and penetration kinds, in that order.
        /// </summary>
        public static (DimensionTypeState, DimensionTypeState, DimensionTypeState) Read(Document document, View view)
        {
            // The pipe kind is every Pipe drawn in the view, while the duct kind leaves out
            // fabrication fittings and the penetration kind comes from its own capture.
            return (
                StateOf(document, view, StraightDucts(new FilteredElementCollector(document, view.Id)).ToList()),
                State(document, view, typeof(Pipe)),
                StateOf(document, view, PenoDimensionCapture.Penos(new FilteredElementCollector(document, view.Id)).ToList()));
        }

        /// <summary>
        /// The plan's duct dimension kind: modelled ducts, and fabrication ductwork parts that
        /// are straights — fittings carry no measure of the run.
        /// </summary>
        public static IEnumerable<Element> StraightDucts(FilteredElementCollector collector)
        {
            // The category filter admits every fabrication ductwork part, fittings included, so
            // the Where keeps only the straights.
            return collector.WhereElementIsNotElementType()
                .WherePasses(new LogicalOrFilter(new ElementClassFilter(typeof(Duct)), new ElementCategoryFilter(BuiltInCategory.OST_FabricationDuctwork)))
                .Where(element => element is Duct || element is FabricationPart part && part.IsAStraight());
        }

        /// <summary>Section's duct kind and equipment kind.</summary>
        /// <param name="fanClassifier">Recognises the equipment that is a fan, which the equipment kind leaves out.</param>
        public static (DimensionTypeState, DimensionTypeState) ReadSection(Document document, ViewSection view,
            SectionRevitFanClassifier fanClassifier)
        {
            // In a section, duct fittings count toward the duct kind, unlike the plan's
            // straights-only kind.
            List<Element> ducts = new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(
                    new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting }))
                .ToElements().ToList();
            // Fans are removed before the state is read, so a view showing only fans reports its
            // equipment kind as not drawn.
            List<Element> equipment = new FilteredElementCollector(document, view.Id)
                .OfCategory(BuiltInCategory.OST_MechanicalEquipment).WhereElementIsNotElementType().ToElements()
                .Where(e => !fanClassifier.IsFan(e)).ToList();
            return (StateOf(document, view, ducts), StateOf(document, view, equipment));
        }

        private static DimensionTypeState State(Document document, View view, Type type)
        {
            List<Element> drawn = new FilteredElementCollector(document, view.Id).OfClass(type).ToElements().ToList();
            return StateOf(document, view, drawn);
        }

        /// <summary>A kind is drawn when at least one of its elements is drawn; it is halftone when every one of them is.</summary>
        private static DimensionTypeState StateOf(Document document, View view, IReadOnlyList<Element> elements)
        {
            // The Count > 0 guard stops an empty kind from reading as halftone, since zero would
            // equal zero.
            bool halftone = elements.Count > 0 &&
                            HalftoneOverrideReader.Resolve(document, view, elements).Count == elements.Count;
            return new DimensionTypeState(elements.Count > 0, halftone);
        }
    }
}
