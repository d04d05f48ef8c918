// Stand-in for Revit's API: Autodesk.Revit.Creation (Document.Create): detail curves, dimensions,
// fittings and family instances added to the document.
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.Creation
{
    public class ItemFactoryBase : APIObject
    {
        internal readonly Autodesk.Revit.DB.Document Doc;
        internal ItemFactoryBase(Autodesk.Revit.DB.Document doc) { Doc = doc; }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            // A null view or curve throws ArgumentException in this stub, while Revit throws its
            // ArgumentNullException for a null argument.
            if (view == null || view.ViewType == ViewType.ThreeD || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("Detail curves cannot be drawn in this view.");
            if (geometryCurve == null || !geometryCurve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            if (Math.Abs((geometryCurve.GetEndPoint(1) - geometryCurve.GetEndPoint(0)).DotProduct(view.ViewDirection)) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not in the plane of the view.");
            var rec = new JObject
            {
                ["class"] = geometryCurve is Arc ? "DetailArc" : "DetailLine", ["category"] = "OST_Lines",
                ["ownerViewId"] = view.Id.Value, ["curve"] = J.Of(geometryCurve),
            };
            return (DetailCurve)Doc.AddElement(rec);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => Dimension.Create(Doc, view, line, references, null);
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType) => Dimension.Create(Doc, view, line, references, dimensionType);
    }

    public class Document : ItemFactoryBase
    {
        internal Document(Autodesk.Revit.DB.Document doc) : base(doc) { }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (symbol == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            var rec = new JObject
            {
                ["class"] = "FamilyInstance", ["category"] = J.Str(symbol.Data, "category") ?? "OST_GenericModel", ["typeId"] = symbol.Id.Value,
                ["point"] = J.Of(location), ["structuralType"] = structuralType.ToString(),
            };
            if (level != null) rec["levelId"] = level.Id.Value;
            if (J.Obj(symbol.Data, "localBox") is JObject lb) rec["localBox"] = lb.DeepClone();
            if (J.Arr(symbol.Data, "connectors") is JArray cons) rec["connectors"] = cons.DeepClone();
            if (J.Arr(symbol.Data, "instanceParameters") is JArray ps) rec["parameters"] = ps.DeepClone();
            return (FamilyInstance)Doc.AddElement(rec);
        }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => NewFitting(PartType.Elbow, connector1, connector2);
        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => NewFitting(PartType.Union, connector1, connector2);

        private FamilyInstance NewFitting(PartType part, Connector c1, Connector c2)
        {
            if (c1 == null || c2 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("connector");
            if (c1.IsConnected || c2.IsConnected) throw new Autodesk.Revit.Exceptions.ArgumentException("A connector is already connected.");
            var type = c1.Owner.TypeElement as MEPCurveType;
            var symbol = part == PartType.Elbow ? type?.Elbow : type?.Union;
            if (symbol == null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert " + (part == PartType.Elbow ? "elbow" : "union") + ": no fitting is set in the routing preferences.");
            var d1 = c1.CoordinateSystem.BasisZ; var d2 = c2.CoordinateSystem.BasisZ;
            XYZ at;
            if (part == PartType.Elbow)
            {
                if (Math.Abs(d1.DotProduct(d2)) > 1 - 1e-6) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert elbow: the connectors are parallel.");
                // Closest point between the two connector axes.
                var w = c1.Origin - c2.Origin;
                double a = d1.DotProduct(d1), b = d1.DotProduct(d2), c = d2.DotProduct(d2), d = d1.DotProduct(w), e = d2.DotProduct(w);
                var den = a * c - b * b;
                var s = (b * e - c * d) / den; var t = (a * e - b * d) / den;
                at = ((c1.Origin + d1 * s) + (c2.Origin + d2 * t)) / 2;
            }
            else
            {
                if (c1.Origin.DistanceTo(c2.Origin) > 1.0 / 256) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Failed to insert union: the connectors do not meet.");
                at = c1.Origin;
            }
            var cat = c1.Owner.BuiltInCategoryValue switch
            {
                BuiltInCategory.OST_PipeCurves => BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_Conduit => BuiltInCategory.OST_ConduitFitting,
                BuiltInCategory.OST_CableTray => BuiltInCategory.OST_CableTrayFitting,
                _ => BuiltInCategory.OST_DuctFitting,
            };
            JObject Con(int id, Connector c) => new JObject
            {
                ["id"] = id, ["origin"] = J.Of(c.Origin), ["direction"] = J.Of(-c.CoordinateSystem.BasisZ), ["shape"] = c.Shape.ToString(),
                ["radius"] = c.Shape == ConnectorProfileType.Round ? c.Radius : 0.0,
                ["width"] = c.Shape != ConnectorProfileType.Round ? c.Width : 0.0, ["height"] = c.Shape != ConnectorProfileType.Round ? c.Height : 0.0,
                ["domain"] = c.Domain.ToString(),
            };
            var size = c1.Shape == ConnectorProfileType.Round ? c1.Radius : Math.Max(c1.Width, c1.Height) / 2;
            var rec = new JObject
            {
                ["class"] = "FamilyInstance", ["category"] = cat.ToString(), ["typeId"] = symbol.Id.Value, ["partType"] = part.ToString(),
                ["point"] = J.Of(at), ["levelId"] = c1.Owner.LevelId.Value,
                ["bbox"] = new JObject { ["min"] = J.Of(at - new XYZ(size, size, size)), ["max"] = J.Of(at + new XYZ(size, size, size)) },
                ["connectors"] = new JArray(Con(1, c1), Con(2, c2)),
            };
            if (J.Arr(symbol.Data, "instanceParameters") is JArray ps) rec["parameters"] = ps.DeepClone();
            var fitting = (FamilyInstance)Doc.AddElement(rec);
            var fc = fitting.MEPModel.ConnectorManager.All().ToList();
            // Only the connectors are linked here, and both curves keep their ends where they
            // were, while Revit's NewElbowFitting also trims or extends the two curves to meet the
            // fitting.
            Connector.Link(fc[0], c1);
            Connector.Link(fc[1], c2);
            return fitting;
        }
    }
}
