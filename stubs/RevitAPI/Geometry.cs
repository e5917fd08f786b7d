// Stand-in for the host's geometry API (Autodesk.Revit.DB: XYZ, UV, Transform, curves, geometry elements).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double d) => new XYZ(a.X * d, a.Y * d, a.Z * d);
        public static XYZ operator *(double d, XYZ a) => a * d;
        public static XYZ operator /(XYZ a, double d) => new XYZ(a.X / d, a.Y / d, a.Z / d);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? Zero : this / l; }
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => DistanceTo(o) < 1e-9;
    }

    public partial class UV
    {
        public double U { get; }
        public double V { get; }
        public UV(double u, double v) { U = u; V = v; }
    }

    /// <summary>Affine transform: Origin plus the images of the three basis vectors.</summary>
    public partial class Transform
    {
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ v) => new Transform { Origin = v };

        /// <summary>Rotation by angle (radians, right hand) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rot = v => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            return new Transform { BasisX = rot(XYZ.BasisX), BasisY = rot(XYZ.BasisY), BasisZ = rot(XYZ.BasisZ) };
        }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        /// <summary>this * right: right is applied first.</summary>
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };
        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public Transform Inverse
        {
            get
            {
                double d = Determinant;
                if (Math.Abs(d) < 1e-12) throw new InvalidOperationException("Transform is not invertible.");
                // Rows of the inverse of the matrix with columns X, Y, Z.
                XYZ r0 = BasisY.CrossProduct(BasisZ) / d, r1 = BasisZ.CrossProduct(BasisX) / d, r2 = BasisX.CrossProduct(BasisY) / d;
                var t = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }

        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX)
            && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool HasReflection => Determinant < 0;
        /// <summary>Angle-preserving: the basis vectors are mutually perpendicular and of equal length.</summary>
        public bool IsConformal
        {
            get
            {
                double l = BasisX.GetLength(), e = 1e-9 * Math.Max(1, l * l);
                return Math.Abs(BasisX.DotProduct(BasisY)) < e && Math.Abs(BasisY.DotProduct(BasisZ)) < e && Math.Abs(BasisZ.DotProduct(BasisX)) < e
                    && Math.Abs(BasisY.GetLength() - l) < 1e-9 && Math.Abs(BasisZ.GetLength() - l) < 1e-9;
            }
        }
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public partial class GeometryObject { }

    public partial class Curve : GeometryObject
    {
        internal XYZ start, end;
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { start, end };
    }

    public partial class Line : Curve
    {
        internal Line(XYZ a, XYZ b) { start = a; end = b; }
        public static Line CreateBound(XYZ a, XYZ b) => new Line(a, b);
        public XYZ Origin => start;
    }

    /// <summary>Circular arc through start, a point on the arc and end.</summary>
    public partial class Arc : Curve
    {
        public XYZ Center { get; }
        public double Radius { get; }
        XYZ x, y; double sweep;

        internal Arc(XYZ a, XYZ b, XYZ onArc)
        {
            start = a; end = b;
            XYZ u = a - b, v = onArc - b, w = u.CrossProduct(v);
            Center = b + (v * u.DotProduct(u) - u * v.DotProduct(v)).CrossProduct(w) / (2 * w.DotProduct(w));
            Radius = (a - Center).GetLength();
            XYZ n = (onArc - a).CrossProduct(b - onArc).Normalize();
            x = (a - Center) / Radius; y = n.CrossProduct(x);
            sweep = Angle(b); if (sweep <= 1e-12) sweep += 2 * Math.PI;
        }
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc) => new Arc(end0, end1, pointOnArc);
        double Angle(XYZ p) { double t = Math.Atan2((p - Center).DotProduct(y), (p - Center).DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }

        /// <summary>One segment per 15 degrees of sweep, so arcs of equal sweep give equal counts.</summary>
        public override IList<XYZ> Tessellate()
        {
            // The segment count here depends only on the sweep. For example, a 90 degree arc gives
            // 6 segments and 7 points, whatever its radius. Revit tessellates curves to a display
            // tolerance, so its point counts can also depend on the arc's size.
            int n = Math.Max(2, (int)Math.Ceiling(sweep / (Math.PI / 12) - 1e-9));
            var pts = new List<XYZ>();
            for (int i = 0; i <= n; i++)
            {
                double t = sweep * i / n;
                pts.Add(i == 0 ? start : i == n ? end : Center + (x * Math.Cos(t) + y * Math.Sin(t)) * Radius);
            }
            return pts;
        }
    }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal List<GeometryObject> items = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class GeometryInstance : GeometryObject
    {
        public Transform Transform { get; internal set; } = Transform.Identity;
        internal GeometryElement symbol = new GeometryElement();
        public GeometryElement GetSymbolGeometry() => symbol;
    }

    // Solids are not produced by the stand-in's model files; these members exist for callers only.
    public partial class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new FaceArray();
    }

    public partial class FaceArray : IEnumerable
    {
        internal List<Face> items = new List<Face>();
        public Face this[int i] => items[i];
        public int Size => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class Face : GeometryObject
    {
        public bool IsTwoSided { get; internal set; }
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        internal Mesh mesh;
        /// <summary>
        /// The level of detail is ignored here, and the mesh stored with the face is returned as it
        /// is. In Revit, the argument (0 to 1) controls how finely the face is triangulated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => mesh;
    }

    public enum Visibility { Invisible, Visible }

    public partial class Mesh : GeometryObject
    {
        internal List<XYZ> points = new List<XYZ>();
        internal List<int[]> triangles = new List<int[]>();
        public IList<XYZ> Vertices => points;
        public int NumTriangles => triangles.Count;
        public MeshTriangle get_Triangle(int i) => new MeshTriangle { v = triangles[i] };
        public Visibility Visibility { get; internal set; } = Visibility.Visible;
    }

    public partial class MeshTriangle
    {
        internal int[] v;
        public uint get_Index(int i) => (uint)v[i];
    }

    public partial class SolidOrShellTessellationControls
    {
        public double LevelOfDetail { get; set; }
        public double Accuracy { get; set; }
        public double MinAngleInTriangle { get; set; }
        public double MinExternalAngleBetweenTriangles { get; set; }
    }

    public static partial class SolidUtils
    {
        /// <summary>
        /// This always throws here. Revit returns a triangulation of the solid's faces, controlled
        /// by the given tessellation settings.
        /// </summary>
        public static TriangulatedSolidOrShell TessellateSolidOrShell(Solid solid, SolidOrShellTessellationControls controls)
            => throw new NotSupportedException("The stand-in does not tessellate solids.");
    }

    public partial class TriangulatedSolidOrShell
    {
        /// <summary>
        /// The component count is fixed at zero here, and every index throws. A Revit result holds
        /// one component per shell of the tessellated solid.
        /// </summary>
        public int ShellComponentCount => 0;
        public TriangulatedShellComponent GetShellComponent(int i) => throw new ArgumentOutOfRangeException(nameof(i));
    }

    public partial class TriangulatedShellComponent
    {
        /// <summary>
        /// The counts are fixed at zero here, and every index throws. Revit's components hold the
        /// tessellation's actual vertices and triangles.
        /// </summary>
        public int VertexCount => 0;
        public int TriangleCount => 0;
        public XYZ GetVertex(int i) => throw new ArgumentOutOfRangeException(nameof(i));
        public TriangleInShellComponent GetTriangle(int i) => throw new ArgumentOutOfRangeException(nameof(i));
    }

    public partial class TriangleInShellComponent
    {
        public int VertexIndex0 { get; internal set; }
        public int VertexIndex1 { get; internal set; }
        public int VertexIndex2 { get; internal set; }
    }
}
