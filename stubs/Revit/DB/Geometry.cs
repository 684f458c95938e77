// Sustituto de la API de Revit de Autodesk (no es Revit): vectores, curvas y sólidos
// prismáticos (un contorno extruido). Sin CSG ni booleanas.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public static XYZ Zero { get; } = new(0, 0, 0);
        public static XYZ BasisX { get; } = new(1, 0, 0);
        public static XYZ BasisY { get; } = new(0, 1, 0);
        public static XYZ BasisZ { get; } = new(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new(a.X / k, a.Y / k, a.Z / k);
        public XYZ Add(XYZ o) => this + o;
        public XYZ Multiply(double k) => this * k;
        public XYZ Negate() => -this;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l < 1e-12 ? Zero : this / l; }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tol) => DistanceTo(o) <= tol;
        public override string ToString() => $"({X:0.######}, {Y:0.######}, {Z:0.######})";
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV Zero { get; } = new(0, 0);
        public static UV operator +(UV a, UV b) => new(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new(a.U - b.U, a.V - b.V);
        public static UV operator *(UV a, double k) => new(a.U * k, a.V * k);
        public static UV operator /(UV a, double k) => new(a.U / k, a.V / k);
    }

    public class Transform
    {
        public Transform(Transform o) { Origin = o.Origin; BasisX = o.BasisX; BasisY = o.BasisY; BasisZ = o.BasisZ; }
        internal Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }
        public static Transform Identity => new(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform r) => new(OfPoint(r.Origin), OfVector(r.BasisX), OfVector(r.BasisY), OfVector(r.BasisZ));
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);
        /// <summary>Inversa de una transformación ortonormal.</summary>
        public Transform Inverse
        {
            get
            {
                var x = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var y = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var z = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var t = new Transform(XYZ.Zero, x, y, z);
                return new Transform(-t.OfVector(Origin), x, y, z);
            }
        }
        public static Transform CreateTranslation(XYZ v) => new(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public static Transform CreateRotationAtPoint(XYZ axis, double a, XYZ p)
        {
            var k = axis.Normalize();
            XYZ R(XYZ v) => v * Math.Cos(a) + k.CrossProduct(v) * Math.Sin(a) + k * (k.DotProduct(v) * (1 - Math.Cos(a)));
            return new Transform(p - R(p), R(XYZ.BasisX), R(XYZ.BasisY), R(XYZ.BasisZ));
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double u0, double v0, double u1, double v1) { Min = new UV(u0, v0); Max = new UV(u1, v1); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X;
        public bool Intersects(Outline o, double tol) =>
            MinimumPoint.X <= o.MaximumPoint.X + tol && MaximumPoint.X >= o.MinimumPoint.X - tol
            && MinimumPoint.Y <= o.MaximumPoint.Y + tol && MaximumPoint.Y >= o.MinimumPoint.Y - tol
            && MinimumPoint.Z <= o.MaximumPoint.Z + tol && MaximumPoint.Z >= o.MinimumPoint.Z - tol;
        public bool Contains(XYZ p, double tol) =>
            p.X >= MinimumPoint.X - tol && p.X <= MaximumPoint.X + tol && p.Y >= MinimumPoint.Y - tol
            && p.Y <= MaximumPoint.Y + tol && p.Z >= MinimumPoint.Z - tol && p.Z <= MaximumPoint.Z + tol;
    }

    public class Plane
    {
        internal Plane(XYZ n, XYZ o) { Normal = n.Normalize(); Origin = o; }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
    }

    public abstract class GeometryObject
    {
        internal Element Owner;
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int i);
        public abstract double Length { get; }
        public double ApproximateLength => Length;
        public bool IsBound { get; internal set; } = true;
        /// <summary>Punto a un parámetro: normalizado (0–1) o en longitud desde el inicio.</summary>
        public abstract XYZ Evaluate(double p, bool normalized);
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform t);
        public abstract Curve CreateReversed();
        public Reference Reference { get; internal set; }
        /// <summary>
        /// Revit's Curve.Project returns an IntersectionResult. This stub returns only the point:
        /// the nearest of the closest points on each tessellation segment. On an arc that point
        /// lies on a chord, not on the arc itself.
        /// </summary>
        public XYZ Project(XYZ p) => Tessellate().Zip(Tessellate().Skip(1), (a, b) => Line.CreateBound(a, b).Closest(p))
            .OrderBy(q => q.DistanceTo(p)).First();
    }

    public class Line : Curve
    {
        readonly XYZ _a, _b;
        Line(XYZ a, XYZ b, bool bound) { _a = a; _b = b; IsBound = bound; }
        public static Line CreateBound(XYZ a, XYZ b)
        {
            if (a.DistanceTo(b) < 1e-6) throw new ArgumentException("Los puntos están demasiado cerca (curva demasiado corta).");
            return new Line(a, b, true);
        }
        public XYZ Origin => _a;
        public XYZ Direction => (_b - _a).Normalize();
        public override XYZ GetEndPoint(int i) => i == 0 ? _a : _b;
        public override double Length => _a.DistanceTo(_b);
        public override XYZ Evaluate(double p, bool normalized) => normalized ? _a + (_b - _a) * p : _a + Direction * p;
        public override IList<XYZ> Tessellate() => new List<XYZ> { _a, _b };
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_a), t.OfPoint(_b), IsBound);
        public override Curve CreateReversed() => new Line(_b, _a, IsBound);
        internal XYZ Closest(XYZ p)
        {
            var d = _b - _a; var t = (p - _a).DotProduct(d) / d.DotProduct(d);
            if (IsBound) t = Math.Max(0, Math.Min(1, t));
            return _a + d * t;
        }
    }

    public class Arc : Curve
    {
        readonly double _a0, _a1;
        Arc(XYZ c, double r, double a0, double a1, XYZ x, XYZ y) { Center = c; Radius = r; _a0 = a0; _a1 = a1; XDirection = x.Normalize(); YDirection = y.Normalize(); }
        /// <summary>
        /// Revit requires xAxis and yAxis to be unit length and perpendicular, and throws
        /// otherwise. This stub normalizes both and never checks that they are perpendicular.
        /// </summary>
        public static Arc Create(XYZ c, double r, double a0, double a1, XYZ x, XYZ y)
        {
            if (r <= 1e-9 || a1 <= a0) throw new ArgumentException("Arco inválido.");
            return new Arc(c, r, a0, a1, x, y);
        }
        /// <summary>Arco por tres puntos: inicio, fin y uno intermedio.</summary>
        public static Arc Create(XYZ p0, XYZ p1, XYZ mid)
        {
            var a = p0 - mid; var b = p1 - mid; var n = a.CrossProduct(b);
            if (n.GetLength() < 1e-9) throw new ArgumentException("Los puntos están alineados.");
            var c = mid + (b * a.DotProduct(a) - a * b.DotProduct(b)).CrossProduct(n) / (2 * n.DotProduct(n));
            var x = (p0 - c).Normalize(); var z = n.Normalize(); if (z.DotProduct((mid - p0).CrossProduct(p1 - mid)) < 0) z = -z;
            var y = z.CrossProduct(x);
            double Ang(XYZ p) { var v = p - c; var t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            return new Arc(c, (p0 - c).GetLength(), 0, Ang(p1), x, y);
        }
        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ XDirection { get; }
        public XYZ YDirection { get; }
        public XYZ Normal => XDirection.CrossProduct(YDirection);
        XYZ At(double t) => Center + XDirection * (Radius * Math.Cos(t)) + YDirection * (Radius * Math.Sin(t));
        public override XYZ GetEndPoint(int i) => At(i == 0 ? _a0 : _a1);
        public override double Length => Radius * (_a1 - _a0);
        public override XYZ Evaluate(double p, bool normalized) => At(_a0 + (normalized ? p * (_a1 - _a0) : p / Radius));
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(4, (int)Math.Ceiling((_a1 - _a0) / (Math.PI / 24)));
            return Enumerable.Range(0, n + 1).Select(i => At(_a0 + (_a1 - _a0) * i / n)).ToList();
        }
        public override Curve CreateTransformed(Transform t) => new Arc(t.OfPoint(Center), Radius, _a0, _a1, t.OfVector(XDirection), t.OfVector(YDirection));
        public override Curve CreateReversed() => new Arc(Center, Radius, 2 * Math.PI - _a1, 2 * Math.PI - _a0, XDirection, -YDirection);
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        internal readonly List<Curve> L = new();
        /// <summary>
        /// Revit throws when the appended curve does not start where the loop currently ends. This
        /// stub appends any curve, and Create below likewise adds the whole list with no contiguity
        /// check.
        /// </summary>
        public void Append(Curve c) { L.Add(c); }
        public int NumberOfCurves() => L.Count;
        public bool IsOpen() => L.Count == 0 || !L[^1].GetEndPoint(1).IsAlmostEqualTo(L[0].GetEndPoint(0), 1e-6);
        public static CurveLoop Create(IList<Curve> curves) { var c = new CurveLoop(); c.L.AddRange(curves); return c; }
        public IEnumerator<Curve> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>Los vértices del contorno (las curvas teseladas, sin repetir el cierre).</summary>
        internal List<XYZ> Points() => L.SelectMany(c => c.Tessellate().Take(c.Tessellate().Count - 1)).ToList();
    }

    public class CurveArray : IEnumerable<Curve>
    {
        internal readonly List<Curve> L = new();
        public void Append(Curve c) { L.Add(c); }
        public int Size => L.Count;
        public Curve get_Item(int i) => L[i];
        public IEnumerator<Curve> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Reference
    {
        public Reference(Element e) { ElementId = e.Id; Owner = e; }
        internal Reference(Element e, GeometryObject g) : this(e) { Geo = g; }
        public ElementId ElementId { get; }
        internal readonly Element Owner;
        internal GeometryObject Geo;
        /// <summary>Un punto del plano o de la línea a que apunta (para acotar).</summary>
        internal XYZ At => Geo switch
        {
            PlanarFace f => f.Origin,
            Curve c => c.GetEndPoint(0),
            _ => Owner switch { Level l => new XYZ(0, 0, l.Elevation), Grid g => g.Curve.GetEndPoint(0), _ => Owner.get_BoundingBox(null) is { } b ? (b.Min + b.Max) / 2 : XYZ.Zero },
        };
        string UniqueIdOf() => Owner?.UniqueId ?? "";
    }

    public class ReferenceArray : IEnumerable<Reference>
    {
        internal readonly List<Reference> L = new();
        public void Append(Reference r) { L.Add(r); }
        public int Size => L.Count;
        public bool IsEmpty => L.Count == 0;
        public Reference get_Item(int i) => L[i];
        public void Clear() => L.Clear();
        public IEnumerator<Reference> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _l;
        internal GeometryElement(List<GeometryObject> l) { _l = l; }
        public IEnumerator<GeometryObject> GetEnumerator() => _l.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public BoundingBoxXYZ GetBoundingBox()
        {
            var p = Points(_l).ToList();
            return new BoundingBoxXYZ { Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)), Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z)) };
        }
        internal static IEnumerable<XYZ> Points(IEnumerable<GeometryObject> l)
        {
            foreach (var g in l)
                switch (g)
                {
                    case Solid s: foreach (Edge e in s.Edges) foreach (var p in e.Tessellate()) yield return p; break;
                    case Curve c: foreach (var p in c.Tessellate()) yield return p; break;
                    case GeometryInstance gi: foreach (var p in Points(gi.GetInstanceGeometry())) yield return p; break;
                    case GeometryElement ge: foreach (var p in Points(ge)) yield return p; break;
                }
        }
    }

    public class GeometryInstance : GeometryObject
    {
        readonly List<GeometryObject> _local;
        internal GeometryInstance(List<GeometryObject> local, Transform t) { _local = local; Transform = t; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => new(_local);
        /// <summary>
        /// Solid.Moved transforms only solids and curves. Nested instances and any other objects
        /// come back in symbol coordinates here, whereas Revit returns all of the instance geometry
        /// transformed.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => new(_local.Select(g => Solid.Moved(g, Transform)).ToList());
    }

    public class Edge : GeometryObject
    {
        readonly Curve _c;
        internal Edge(Curve c) { _c = c; }
        public Curve AsCurve() => _c;
        public IList<XYZ> Tessellate() => _c.Tessellate();
        public double ApproximateLength => _c.Length;
        public Reference Reference => Owner == null ? null : new Reference(Owner, this);
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        internal readonly List<Edge> L;
        internal EdgeArray(List<Edge> l) { L = l; }
        public int Size => L.Count;
        public Edge get_Item(int i) => L[i];
        public IEnumerator<Edge> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public Reference Reference => Owner == null ? null : new Reference(Owner, this);
        public abstract IList<CurveLoop> GetEdgesAsCurveLoops();
        public abstract IntersectionResult Project(XYZ p);
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public UV UVPoint { get; internal set; }
        public double Distance { get; internal set; }
    }

    public class PlanarFace : Face
    {
        readonly List<List<XYZ>> _loops;
        internal PlanarFace(List<List<XYZ>> loops, XYZ n)
        {
            _loops = loops; FaceNormal = n.Normalize(); Origin = loops[0][0];
            XVector = (loops[0][1] - loops[0][0]).Normalize(); YVector = FaceNormal.CrossProduct(XVector);
        }
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        /// <summary>La proyección del punto sobre la cara, o null si cae fuera de su contorno.</summary>
        public override IntersectionResult Project(XYZ p)
        {
            var q = p - FaceNormal * (p - Origin).DotProduct(FaceNormal);
            bool In(List<XYZ> l)
            {
                bool inside = false;
                for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
                {
                    double ui = (l[i] - Origin).DotProduct(XVector), vi = (l[i] - Origin).DotProduct(YVector);
                    double uj = (l[j] - Origin).DotProduct(XVector), vj = (l[j] - Origin).DotProduct(YVector);
                    double u = (q - Origin).DotProduct(XVector), v = (q - Origin).DotProduct(YVector);
                    if ((vi > v) != (vj > v) && u < (uj - ui) * (v - vi) / (vj - vi) + ui) inside = !inside;
                }
                return inside;
            }
            if (!In(_loops[0]) || _loops.Skip(1).Any(In)) return null;
            return new IntersectionResult { XYZPoint = q, Distance = p.DistanceTo(q), UVPoint = new UV((q - Origin).DotProduct(XVector), (q - Origin).DotProduct(YVector)) };
        }
        public override double Area => _loops.Select((l, i) => (i == 0 ? 1 : -1) * Solid.AreaOf(l, FaceNormal)).Sum();
        public override IList<CurveLoop> GetEdgesAsCurveLoops() => _loops.Select(l =>
        {
            var c = new CurveLoop();
            for (int i = 0; i < l.Count; i++) c.Append(Line.CreateBound(l[i], l[(i + 1) % l.Count]));
            return c;
        }).ToList();
        internal PlanarFace Moved(Transform t) => new(_loops.Select(l => l.Select(t.OfPoint).ToList()).ToList(), t.OfVector(FaceNormal));
    }

    public class FaceArray : IEnumerable<Face>
    {
        internal readonly List<Face> L;
        internal FaceArray(List<Face> l) { L = l; }
        public int Size => L.Count;
        public Face get_Item(int i) => L[i];
        public IEnumerator<Face> GetEnumerator() => L.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Un prisma: un contorno plano (con huecos) extruido en una dirección.</summary>
    public class Solid : GeometryObject
    {
        readonly List<XYZ> _outer;
        readonly List<List<XYZ>> _holes;
        readonly XYZ _v;   // extrusión (dirección por longitud)
        internal Solid(List<XYZ> outer, List<List<XYZ>> holes, XYZ v) { _outer = outer; _holes = holes; _v = v; }

        XYZ N => Newell(_outer);
        internal static XYZ Newell(List<XYZ> p)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            return new XYZ(x, y, z);
        }
        internal static double AreaOf(List<XYZ> p, XYZ n) => Math.Abs(Newell(p).DotProduct(n.Normalize())) / 2;

        public double Volume => Math.Abs((AreaOf(_outer, N) - _holes.Sum(h => AreaOf(h, N))) * _v.DotProduct(N.Normalize()));

        IEnumerable<List<XYZ>> Loops => new[] { _outer }.Concat(_holes);
        public EdgeArray Edges
        {
            get
            {
                var l = new List<Edge>();
                foreach (var loop in Loops)
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                        l.Add(new Edge(Line.CreateBound(a, b)) { Owner = Owner });
                        l.Add(new Edge(Line.CreateBound(a + _v, b + _v)) { Owner = Owner });
                        l.Add(new Edge(Line.CreateBound(a, a + _v)) { Owner = Owner });
                    }
                return new EdgeArray(l);
            }
        }
        public FaceArray Faces
        {
            get
            {
                var up = _v.DotProduct(N) > 0 ? N : -N;
                var l = new List<Face>
                {
                    new PlanarFace(Loops.ToList(), -up) { Owner = Owner },
                    new PlanarFace(Loops.Select(p => p.Select(q => q + _v).ToList()).ToList(), up) { Owner = Owner },
                };
                foreach (var loop in Loops)
                {
                    var c = new XYZ(loop.Average(p => p.X), loop.Average(p => p.Y), loop.Average(p => p.Z));
                    for (int i = 0; i < loop.Count; i++)
                    {
                        var a = loop[i]; var b = loop[(i + 1) % loop.Count];
                        var n = (b - a).CrossProduct(_v).Normalize();
                        if (n.DotProduct(a - c) < 0) n = -n;
                        if (loop != _outer) n = -n;
                        l.Add(new PlanarFace(new List<List<XYZ>> { new() { a, b, b + _v, a + _v } }, n) { Owner = Owner });
                    }
                }
                return new FaceArray(l);
            }
        }
        public BoundingBoxXYZ GetBoundingBox() => new GeometryElement(new List<GeometryObject> { this }).GetBoundingBox();

        internal static GeometryObject Moved(GeometryObject g, Transform t) => g switch
        {
            Solid s => new Solid(s._outer.Select(t.OfPoint).ToList(), s._holes.Select(h => h.Select(t.OfPoint).ToList()).ToList(), t.OfVector(s._v)) { Owner = s.Owner },
            Curve c => c.CreateTransformed(t),
            _ => g,
        };

        /// <summary>Caja de un prisma rectangular: base en <paramref name="o"/>, lados u y v, alto w.</summary>
        internal static Solid Box(XYZ o, XYZ u, XYZ v, XYZ w) => new(new List<XYZ> { o, o + u, o + u + v, o + v }, new(), w);
    }

    public static class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> loops, XYZ dir, double dist)
        {
            // Revit requires every loop to be closed and planar, and the direction not to lie in
            // their plane. Here the only checks are a non-empty list, a positive distance and at
            // least three points in the first loop. Closure, planarity, the direction and the
            // later loops go unchecked.
            if (loops == null || loops.Count == 0 || dist <= 0) throw new ArgumentException("Extrusión inválida.");
            var ps = loops.Select(l => l.Points()).ToList();
            if (ps[0].Count < 3) throw new ArgumentException("El contorno no cierra.");
            return new Solid(ps[0], ps.Skip(1).ToList(), dir.Normalize() * dist);
        }
    }
}
