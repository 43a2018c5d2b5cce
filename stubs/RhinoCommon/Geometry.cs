/*
 * Stands in for the host CAD program's library, which can't be had here: the geometry that the
 * plug-in reads, in plain form. It holds the data the model gives it, with no meshing and no NURBS
 * evaluation; a knot vector has the point count plus the order less two knots.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X, Y, Z;
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X, Y, Z;
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X, Y, Z;
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X, Y, Z;
    }

    public struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public float X, Y;
    }

    public struct Interval
    {
        public Interval(double min, double max) { Min = min; Max = max; }
        public double Min { get; }
        public double Max { get; }
        public double this[int index] { get { return index == 0 ? Min : Max; } }
    }

    public struct ControlPoint
    {
        public ControlPoint(double x, double y, double z, double weight)
        {
            Location = new Point3d(x, y, z);
            Weight = weight;
        }

        public Point3d Location { get; }
        public double Weight { get; }
    }

    public class Transform
    {
        readonly double[,] m = new double[4, 4];

        public Transform(double diagonal)
        {
            for (int i = 0; i < 4; i++)
            {
                m[i, i] = diagonal;
            }
        }

        public double this[int row, int column]
        {
            get { return m[row, column]; }
            set { m[row, column] = value; }
        }

        public float[] ToFloatArray(bool rowDominant)
        {
            float[] values = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    values[rowDominant ? row * 4 + column : column * 4 + row] = (float)m[row, column];
                }
            }
            return values;
        }
    }

    public enum MeshType { Render }

    public class MeshingParameters
    {
        public static readonly MeshingParameters Default = new MeshingParameters();
    }

    public struct MeshFace
    {
        /// <summary> A triangle repeats its third index as the fourth. </summary>
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }
        public bool IsQuad { get { return C != D; } }
    }

    public class MeshVertexList : List<Point3f>
    {
        public float[] ToFloatArray()
        {
            return this.SelectMany(vertex => new[] { vertex.X, vertex.Y, vertex.Z }).ToArray();
        }
    }

    public class Mesh
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public List<MeshFace> Faces { get; } = new List<MeshFace>();
        public List<Vector3f> Normals { get; } = new List<Vector3f>();
        public List<Point2f> TextureCoordinates { get; } = new List<Point2f>();
    }

    public class NurbsSurfaceKnotList : List<double>
    {
        public NurbsSurfaceKnotList(IEnumerable<double> knots) : base(knots) { }

        /// <summary> The knot that other formats add at the start or the end: the end knot itself. </summary>
        public double SuperfluousKnot(bool start)
        {
            return start ? this[0] : this[Count - 1];
        }
    }

    public class NurbsSurfacePointList
    {
        readonly ControlPoint[,] points;

        public NurbsSurfacePointList(ControlPoint[,] points)
        {
            this.points = points;
        }

        public int CountU { get { return points.GetLength(0); } }
        public int CountV { get { return points.GetLength(1); } }

        public ControlPoint GetControlPoint(int u, int v)
        {
            return points[u, v];
        }
    }

    public class NurbsSurface
    {
        public NurbsSurface(int orderU, int orderV, double[] knotsU, double[] knotsV, ControlPoint[,] points)
        {
            OrderU = orderU;
            OrderV = orderV;
            KnotsU = new NurbsSurfaceKnotList(knotsU);
            KnotsV = new NurbsSurfaceKnotList(knotsV);
            Points = new NurbsSurfacePointList(points);
        }

        public int OrderU { get; }
        public int OrderV { get; }
        public NurbsSurfaceKnotList KnotsU { get; }
        public NurbsSurfaceKnotList KnotsV { get; }
        public NurbsSurfacePointList Points { get; }

        /// <summary> Every control point here carries its weight, so there is nothing to change. </summary>
        public void MakeRational() { }

        public Interval Domain(int direction)
        {
            return direction == 0 ? Domain(KnotsU, OrderU) : Domain(KnotsV, OrderV);
        }

        internal static Interval Domain(List<double> knots, int order)
        {
            return new Interval(knots[order - 2], knots[knots.Count - order + 1]);
        }
    }

    public class NurbsCurve
    {
        public NurbsCurve(int order, double[] knots, params ControlPoint[] points)
        {
            Order = order;
            Knots = new List<double>(knots);
            Points = new List<ControlPoint>(points);
        }

        public int Order { get; }
        public List<double> Knots { get; }
        public List<ControlPoint> Points { get; }
        public Interval Domain { get { return NurbsSurface.Domain(Knots, Order); } }
    }

    public enum BrepLoopType { Outer, Inner }

    public class BrepTrim
    {
        readonly NurbsCurve curve;

        public BrepTrim(NurbsCurve curve)
        {
            this.curve = curve;
        }

        public NurbsCurve ToNurbsCurve()
        {
            // Hands back the stored curve itself, whereas Rhino's ToNurbsCurve makes a new curve,
            // so here a change to the result changes the trim.
            return curve;
        }
    }

    public class BrepLoop
    {
        public BrepLoop(BrepLoopType loopType, params BrepTrim[] trims)
        {
            LoopType = loopType;
            Trims = new List<BrepTrim>(trims);
        }

        public BrepLoopType LoopType { get; }
        public List<BrepTrim> Trims { get; }
    }

    public class BrepFace
    {
        readonly NurbsSurface surface;

        public BrepFace(NurbsSurface surface, params BrepLoop[] loops)
        {
            this.surface = surface;
            Loops = loops;
        }

        public BrepLoop[] Loops { get; }

        public NurbsSurface ToNurbsSurface()
        {
            // Hands back the face's own surface, whereas Rhino's ToNurbsSurface makes a new one,
            // so a MakeRational or other change on the result reaches the face here.
            return surface;
        }
    }

    public class Brep
    {
        public Brep(params BrepFace[] faces)
        {
            Faces = faces;
        }

        public BrepFace[] Faces { get; }

        /// <summary> An extrusion's polysurface, holes or not; null for anything else. </summary>
        public static Brep TryConvertBrep(GeometryBase geometry)
        {
            Extrusion extrusion = geometry as Extrusion;
            // Only an extrusion converts here; Rhino's TryConvertBrep also turns surfaces, meshes
            // and other geometry into a polysurface.
            return extrusion == null ? null : extrusion.brepForm;
        }
    }

    public class GeometryBase
    {
        public bool HasBrepForm { get { return Brep.TryConvertBrep(this) != null; } }
    }

    public class Extrusion : GeometryBase
    {
        internal readonly Brep brepForm;
        readonly bool hasHoles;

        /// <summary> ToBrep gives null for a polysurface with holes; Brep.TryConvertBrep converts it. </summary>
        public Extrusion(Brep brepForm, bool hasHoles)
        {
            this.brepForm = brepForm;
            this.hasHoles = hasHoles;
        }

        public Brep ToBrep()
        {
            return hasHoles ? null : brepForm;
        }
    }
}
