// Stand-in for Revit's API: MEP fabrication parts, services and their dimensions, from the model file.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class FabricationPart : Element
    {
        internal FabricationPart() { }

        private ConnectorManager _cm;
        public ConnectorManager ConnectorManager => _cm ??= new ConnectorManager(this);

        public bool IsAStraight() => J.Bool(Data, "straight", LocationCurveValue != null);
        public bool IsATap() => J.Bool(Data, "tap");
        public int ItemCustomId => J.Int(Data, "itemCustomId");
        public int ServiceId => J.Int(Data, "serviceId");
        public string ServiceName => J.Str(Data, "serviceName") ?? "";
        public Guid PartGuid => J.Str(Data, "partGuid") is string g ? Guid.Parse(g) : Guid.Empty;
        public string ProductCode => J.Str(Data, "productCode") ?? "";
        public string ProductName => J.Str(Data, "productName") ?? "";
        public bool IsBoughtOut => J.Bool(Data, "boughtOut");
        public string Alias { get => J.Str(Data, "alias") ?? ""; set { Touch(); Data["alias"] = value; } }
        public string ItemNumber { get => J.Str(Data, "itemNumber") ?? ""; set { Touch(); Data["itemNumber"] = value; } }
        public int ProductListEntry { get => J.Int(Data, "productListEntry", -1); set { Touch(); Data["productListEntry"] = value; } }
        public double InsulationThickness { get => J.Dbl(Data, "insulationThickness"); set { Touch(); Data["insulationThickness"] = value; } }
        public double LiningThickness { get => J.Dbl(Data, "liningThickness"); set { Touch(); Data["liningThickness"] = value; } }
        public bool HasInsulation => InsulationThickness > 0;
        public bool HasLining => LiningThickness > 0;
        public double CenterlineLength => LocationCurveValue?.Length ?? J.Dbl(Data, "centerlineLength");
        internal ConnectorProfileType Shape => J.Enum(Data, "shape", J.Dbl(Data, "diameter") > 0 ? ConnectorProfileType.Round : ConnectorProfileType.Rectangular);
        internal double SizeW => Shape == ConnectorProfileType.Round ? J.Dbl(Data, "diameter") : J.Dbl(Data, "width");
        internal double SizeH => Shape == ConnectorProfileType.Round ? J.Dbl(Data, "diameter") : J.Dbl(Data, "height");

        private IEnumerable<JObject> DimRecords() => (J.Arr(Data, "dimensions") ?? new JArray()).OfType<JObject>();

        public IList<FabricationDimensionDefinition> GetDimensions() =>
            DimRecords().Select(d => new FabricationDimensionDefinition(J.Str(d, "name") ?? "", J.Enum(d, "unitType", FabricationDimensionUnitType.Length), !J.Bool(d, "calculated"))).ToList();

        private JObject DimRecord(FabricationDimensionDefinition dim) =>
            DimRecords().FirstOrDefault(d => J.Str(d, "name") == dim.Name) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The part has no dimension '" + dim.Name + "'.");

        public double GetDimensionValue(FabricationDimensionDefinition dim)
        {
            var r = DimRecord(dim);
            // A calculated length follows the part's centreline (it changes when the part is split).
            if (J.Bool(r, "calculated") && dim.UnitType == FabricationDimensionUnitType.Length && dim.Name.IndexOf("Length", StringComparison.OrdinalIgnoreCase) >= 0 && LocationCurveValue != null)
                return CenterlineLength;
            return J.Dbl(r, "value");
        }
        public bool IsDimensionCalculated(FabricationDimensionDefinition dim) => J.Bool(DimRecord(dim), "calculated");
        public void SetDimensionValue(FabricationDimensionDefinition dim, double value)
        {
            var r = DimRecord(dim);
            if (J.Bool(r, "calculated")) throw new Autodesk.Revit.Exceptions.ArgumentException("The dimension is calculated.");
            Touch();
            DimRecord(dim)["value"] = value;
        }

        /// <summary>
        /// Every part, round or not, is drawn as one box along its centreline, unlike Revit, which
        /// returns the part's own modelled shape.
        /// </summary>
        internal override GeometryElement BuildGeometry(Options options)
        {
            var c = LocationCurveValue;
            if (c == null) return base.BuildGeometry(options);
            var a = c.GetEndPoint(0); var b = c.GetEndPoint(1);
            var x = (b - a).Normalize();
            var y = Math.Abs(x.Z) > 0.999 ? XYZ.BasisX.CrossProduct(x).Normalize() : XYZ.BasisZ.CrossProduct(x).Normalize();
            var t = Transform.Identity;
            t.Origin = a; t.BasisX = x; t.BasisY = y; t.BasisZ = x.CrossProduct(y);
            double w = SizeW > 0 ? SizeW : 0.5, h = SizeH > 0 ? SizeH : w;
            var box = Solid.Box(new XYZ(0, -w / 2, -h / 2), new XYZ(a.DistanceTo(b), w / 2, h / 2), t, this);
            if (!options.IncludeNonVisibleObjects) return new GeometryElement(new GeometryObject[] { box });
            // Hidden objects: a referenced point on each side, level with the axis at its middle.
            var objects = new List<GeometryObject> { box };
            foreach (var side in new[] { -1.0, 1.0 })
            {
                var p = (a + b) / 2 + y * (side * w / 2);
                objects.Add(new Point(p) { Ref = Reference.ForGeometry(this, "side:" + objects.Count, p, y * side) });
            }
            return new GeometryElement(objects.ToArray());
        }

        public bool CanSplitStraight(XYZ position)
        {
            if (!IsAStraight() || !(LocationCurveValue is Line c)) return false;
            var p = c.Project(position);
            return p.Distance < 1e-6 && p.XYZPoint.DistanceTo(c.GetEndPoint(0)) > 1.0 / 256 && p.XYZPoint.DistanceTo(c.GetEndPoint(1)) > 1.0 / 256;
        }

        public ElementId SplitStraight(XYZ position)
        {
            if (!CanSplitStraight(position)) throw new Autodesk.Revit.Exceptions.ArgumentException("The part cannot be split at this position.");
            return CurveSplitter.Split(this, position);
        }

        /// <summary>
        /// Only joins the two connectors, and throws when they are more than 1/256 ft apart;
        /// Revit's ConnectAndCouple also places couplings where the parts need them.
        /// </summary>
        public static bool ConnectAndCouple(Document document, Connector connector1, Connector connector2)
        {
            if (connector1.Origin.DistanceTo(connector2.Origin) > 1.0 / 256) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors do not meet.");
            connector1.ConnectTo(connector2);
            return connector1.IsConnectedTo(connector2);
        }
    }

    public class FabricationPartType : ElementType
    {
        internal FabricationPartType() { }
        public static ElementId Lookup(Document document, FabricationServiceButton button, int condition) =>
            document.ElementsOfType<FabricationPartType>().FirstOrDefault(t => J.Str(t.Data, "button") == button.Code && J.Int(t.Data, "condition") == condition)?.Id
            ?? ElementId.InvalidElementId;
    }

    public class FabricationDimensionDefinition : IDisposable
    {
        internal FabricationDimensionDefinition(string name, FabricationDimensionUnitType unitType, bool modifiable) { Name = name; UnitType = unitType; IsModifiable = modifiable; }
        public string Name { get; }
        public FabricationDimensionUnitType UnitType { get; }
        public bool IsModifiable { get; }
        public void Dispose() { }
    }

    public class FabricationConnectorInfo : APIObject
    {
        internal FabricationConnectorInfo(int bodyConnectorId) { BodyConnectorId = bodyConnectorId; }
        public int BodyConnectorId { get; }
        public bool IsValid() => BodyConnectorId >= 0;
    }

    public class FabricationConfiguration : APIObject
    {
        private readonly JObject _cfg;
        private FabricationConfiguration(JObject cfg) { _cfg = cfg; }
        public static FabricationConfiguration GetFabricationConfiguration(Document doc) =>
            J.Obj(doc.Header, "fabrication") is JObject o ? new FabricationConfiguration(o) : null;
        public FabricationService GetService(int serviceId) =>
            (J.Arr(_cfg, "services") ?? new JArray()).OfType<JObject>().Where(s => J.Int(s, "id") == serviceId).Select(s => new FabricationService(s)).FirstOrDefault();
        public IList<FabricationService> GetAllServices() => (J.Arr(_cfg, "services") ?? new JArray()).OfType<JObject>().Select(s => new FabricationService(s)).ToList();
        public string GetFabricationConnectorName(int connectorId) =>
            J.Obj(_cfg, "connectors")?[connectorId.ToString()]?.ToString() ?? "";
    }

    public class FabricationService : APIObject
    {
        private readonly JObject _s;
        internal FabricationService(JObject s) { _s = s; }
        public string Name => J.Str(_s, "name") ?? "";
        public int ServiceId => J.Int(_s, "id");
        private JArray Palettes => J.Arr(_s, "palettes") ?? new JArray();
        public int PaletteCount => Palettes.Count;
        public int GetButtonCount(int paletteIndex) => (J.Arr((JObject)Palettes[paletteIndex], "buttons") ?? new JArray()).Count;
        public FabricationServiceButton GetButton(int paletteIndex, int buttonIndex) =>
            new FabricationServiceButton((JObject)J.Arr((JObject)Palettes[paletteIndex], "buttons")[buttonIndex]);
    }

    public class FabricationServiceButton : IDisposable
    {
        private readonly JObject _b;
        internal FabricationServiceButton(JObject b) { _b = b; }
        internal string Code => J.Str(_b, "code") ?? J.Str(_b, "name") ?? "";
        public string Name => J.Str(_b, "name") ?? "";
        public int ConditionCount => J.Int(_b, "conditions", 1);
        public bool IsValid() => _b != null && !string.IsNullOrEmpty(Name);
        /// <summary>
        /// Always null in this stub; Revit returns the button's image.
        /// </summary>
        public System.Drawing.Bitmap GetImage() => null;
        public void Dispose() { }
    }
}
