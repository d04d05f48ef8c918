// Stand-in for Revit's API: JSON helpers over the model file's element records (MODEL-FORMAT.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    internal static class J
    {
        public static XYZ Xyz(JToken t)
        {
            if (t is JArray a && a.Count >= 3) return new XYZ((double)a[0], (double)a[1], (double)a[2]);
            if (t is JArray b && b.Count == 2) return new XYZ((double)b[0], (double)b[1], 0);
            return null;
        }
        public static JArray Of(XYZ p) => new JArray(p.X, p.Y, p.Z);
        public static XYZ Xyz(JObject o, string name) => o?[name] is JToken t ? Xyz(t) : null;

        public static long Id(JObject o, string name) => o?[name] is JToken t && t.Type == JTokenType.Integer ? (long)t : -1;
        public static ElementId EId(JObject o, string name) => new ElementId(Id(o, name));
        public static string Str(JObject o, string name) => o?[name] is JToken t && t.Type != JTokenType.Null ? (string)t : null;
        public static double Dbl(JObject o, string name, double dflt = 0) =>
            o?[name] is JToken t && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? (double)t : dflt;
        public static int Int(JObject o, string name, int dflt = 0) =>
            o?[name] is JToken t && (t.Type == JTokenType.Integer || t.Type == JTokenType.Boolean) ? (t.Type == JTokenType.Boolean ? ((bool)t ? 1 : 0) : (int)t) : dflt;
        public static bool Bool(JObject o, string name, bool dflt = false) =>
            o?[name] is JToken t ? (t.Type == JTokenType.Boolean ? (bool)t : t.Type == JTokenType.Integer ? (int)t != 0 : dflt) : dflt;
        public static JObject Obj(JObject o, string name, bool create = false)
        {
            if (o[name] is JObject j) return j;
            if (!create) return null;
            var n = new JObject(); o[name] = n; return n;
        }
        public static JArray Arr(JObject o, string name, bool create = false)
        {
            if (o[name] is JArray j) return j;
            if (!create) return null;
            var n = new JArray(); o[name] = n; return n;
        }
        public static IEnumerable<long> Ids(JObject o, string name) =>
            o?[name] is JArray a ? a.Where(t => t.Type == JTokenType.Integer).Select(t => (long)t) : Enumerable.Empty<long>();
        public static T Enum<T>(JObject o, string name, T dflt) where T : struct =>
            Str(o, name) is string s && System.Enum.TryParse<T>(s, true, out var v) ? v : dflt;

        public static BoundingBoxXYZ Box(JObject o)
        {
            if (o == null) return null;
            var min = Xyz(o, "min"); var max = Xyz(o, "max");
            if (min == null || max == null) return null;
            var box = new BoundingBoxXYZ { Min = min, Max = max };
            if (Obj(o, "transform") is JObject t) box.Transform = Tf(t);
            return box;
        }
        public static JObject Of(BoundingBoxXYZ b)
        {
            var o = new JObject { ["min"] = Of(b.Min), ["max"] = Of(b.Max) };
            if (b.Transform != null && !b.Transform.IsIdentity) o["transform"] = Of(b.Transform);
            return o;
        }
        public static Transform Tf(JObject t)
        {
            if (t == null) return Transform.Identity;
            var tf = Transform.Identity;
            tf.Origin = Xyz(t, "origin") ?? XYZ.Zero;
            tf.BasisX = Xyz(t, "basisX") ?? XYZ.BasisX;
            tf.BasisY = Xyz(t, "basisY") ?? XYZ.BasisY;
            tf.BasisZ = Xyz(t, "basisZ") ?? tf.BasisX.CrossProduct(tf.BasisY);
            return tf;
        }
        public static JObject Of(Transform t) => new JObject
        {
            ["origin"] = Of(t.Origin), ["basisX"] = Of(t.BasisX), ["basisY"] = Of(t.BasisY), ["basisZ"] = Of(t.BasisZ)
        };

        public static Curve Curve(JObject c)
        {
            if (c == null) return null;
            var s = Xyz(c, "start"); var e = Xyz(c, "end");
            if (s == null || e == null) return null;
            var mid = Xyz(c, "mid");
            if (mid != null) return Arc.Create(s, e, mid);
            return Line.CreateBound(s, e);
        }
        public static JObject Of(Curve curve)
        {
            var o = new JObject { ["start"] = Of(curve.GetEndPoint(0)), ["end"] = Of(curve.GetEndPoint(1)) };
            if (curve is Arc) o["mid"] = Of(curve.Evaluate(0.5, true));
            return o;
        }

        public static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
