// Stand-in for Revit's API (RevitAPI.dll): base objects, ids and vector maths.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class APIObject : IDisposable
    {
        /// <summary>
        /// Always false in this stub, while in Revit the property reports whether the wrapped
        /// object can be changed.
        /// </summary>
        public virtual bool IsReadOnly => false;
        /// <summary>
        /// Does nothing in this stub, whereas Revit's Dispose releases the native object behind the
        /// wrapper.
        /// </summary>
        public void Dispose() { }
    }

    public class ElementId : IComparable<ElementId>, IEquatable<ElementId>
    {
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory id) { Value = (long)id; }
        public ElementId(BuiltInParameter id) { Value = (long)id; }

        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public long Value { get; }

        public int CompareTo(ElementId other) => other is null ? 1 : Value.CompareTo(other.Value);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => obj is ElementId e && e.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public XYZ Normalize()
        {
            var l = GetLength();
            return l < 1e-12 ? new XYZ(0, 0, 0) : new XYZ(X / l, Y / l, Z / l);
        }
        public double AngleTo(XYZ source)
        {
            var l = GetLength() * source.GetLength();
            if (l < 1e-12) return 0;
            var c = Math.Max(-1.0, Math.Min(1.0, DotProduct(source) / l));
            return Math.Acos(c);
        }
        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;
        public bool IsZeroLength() => GetLength() < 1e-9;

        public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
        public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
        public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
        public static XYZ operator /(XYZ left, double value) => left.Divide(value);

        public override string ToString() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class Transform : APIObject
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }
        internal Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);
        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var a = axis.Normalize();
            XYZ Rot(XYZ v) => v * Math.Cos(angle) + a.CrossProduct(v) * Math.Sin(angle) + a * (a.DotProduct(v) * (1 - Math.Cos(angle)));
            var t = new Transform(XYZ.Zero, Rot(XYZ.BasisX), Rot(XYZ.BasisY), Rot(XYZ.BasisZ));
            t.Origin = origin - t.OfVector(origin);
            return t;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;
        public double Scale => BasisX.GetLength();
        public bool IsIdentity => IsTranslation && Origin.IsAlmostEqualTo(XYZ.Zero);
        public bool IsTranslation =>
            BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsConformal
        {
            get
            {
                var s = BasisX.GetLength();
                return Math.Abs(BasisY.GetLength() - s) < 1e-9 && Math.Abs(BasisZ.GetLength() - s) < 1e-9
                    && Math.Abs(BasisX.DotProduct(BasisY)) < 1e-9 && Math.Abs(BasisY.DotProduct(BasisZ)) < 1e-9
                    && Math.Abs(BasisZ.DotProduct(BasisX)) < 1e-9;
            }
        }

        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public Transform Inverse
        {
            get
            {
                // Inverse of the 3x3 basis matrix (columns BasisX, BasisY, BasisZ) by the adjugate.
                var det = Determinant;
                var r0 = BasisY.CrossProduct(BasisZ) / det;
                var r1 = BasisZ.CrossProduct(BasisX) / det;
                var r2 = BasisX.CrossProduct(BasisY) / det;
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, bx, by, bz);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
    }

    public class BoundingBoxXYZ : APIObject
    {
        public BoundingBoxXYZ() { Min = XYZ.Zero; Max = XYZ.Zero; Transform = Transform.Identity; }
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class BoundingBoxUV : APIObject
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class Outline : APIObject
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool Intersects(Outline outline, double tolerance) =>
            MinimumPoint.X <= outline.MaximumPoint.X + tolerance && outline.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= outline.MaximumPoint.Y + tolerance && outline.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= outline.MaximumPoint.Z + tolerance && outline.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
    }

    public class ElementSet : APIObject, System.Collections.IEnumerable
    {
        private readonly List<Element> _items = new List<Element>();
        public ElementSet() { }
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Element element) { if (_items.Contains(element)) return false; _items.Add(element); return true; }
        public System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
