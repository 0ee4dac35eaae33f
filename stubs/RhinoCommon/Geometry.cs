// Stand-in for RhinoCommon's geometry (part of the Rhino host stand-in): the arithmetic the
// plug-in's commands compute with is real.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            var length = Length;
            if (length == 0) return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);

        internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Angle from a to b, counter-clockwise about the normal, in [0, 2π).</summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Vector3d normal)
        {
            var angle = Math.Atan2(Dot(Cross(a, b), normal) / normal.Length, Dot(a, b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public override string ToString() => FormattableString.Invariant($"{X:0.###},{Y:0.###},{Z:0.###}");
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }

        public Point3d Position { get; }
        public Vector3d Direction { get; }

        public Point3d PointAt(double t) => Position + Direction * t;
    }

    /// <summary>4x4 matrix, identity by default; a * b applies b first.</summary>
    public struct Transform
    {
        private readonly double[,] _m;

        private Transform(double[,] m) => _m = m;

        /// <summary>
        /// A Transform made with new Transform() or default reads as the identity matrix in this
        /// stub, unlike RhinoCommon, where those give a matrix of zeros.
        /// </summary>
        public double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row, column];

        public double M00 => this[0, 0]; public double M01 => this[0, 1]; public double M02 => this[0, 2]; public double M03 => this[0, 3];
        public double M10 => this[1, 0]; public double M11 => this[1, 1]; public double M12 => this[1, 2]; public double M13 => this[1, 3];
        public double M20 => this[2, 0]; public double M21 => this[2, 1]; public double M22 => this[2, 2]; public double M23 => this[2, 3];

        public static Transform Identity => new Transform();

        private static double[,] IdentityMatrix() => new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

        public static Transform Translation(double dx, double dy, double dz)
        {
            var m = IdentityMatrix();
            m[0, 3] = dx; m[1, 3] = dy; m[2, 3] = dz;
            return new Transform(m);
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

        public static Transform Scale(Point3d anchor, double factor)
        {
            var m = IdentityMatrix();
            m[0, 0] = m[1, 1] = m[2, 2] = factor;
            return Translation(anchor - Point3d.Origin) * new Transform(m) * Translation(Point3d.Origin - anchor);
        }

        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            var r = new double[,]
            {
                { c + x * x * k, x * y * k - z * s, x * z * k + y * s, 0 },
                { y * x * k + z * s, c + y * y * k, y * z * k - x * s, 0 },
                { z * x * k - y * s, z * y * k + x * s, c + z * z * k, 0 },
                { 0, 0, 0, 1 },
            };
            return Translation(center - Point3d.Origin) * new Transform(r) * Translation(Point3d.Origin - center);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var product = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        product[i, j] += a[i, k] * b[k, j];
            return new Transform(product);
        }

        public static Point3d operator *(Transform t, Point3d p) =>
            new Point3d(t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3],
                        t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3],
                        t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3]);
    }

    public abstract class GeometryBase
    {
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) => Location = location;

        public Point3d Location { get; set; }
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh { get; } = new MeshingParameters();
    }

    /// <summary>No surfaces are made here: the host has no surface command.</summary>
    public class Brep : GeometryBase
    {
    }

    public class BrepFace
    {
        /// <summary>
        /// Always returns null in this stub, unlike RhinoCommon, which returns a Brep made from the
        /// face.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes) => null;
    }

    public class Mesh : GeometryBase
    {
        public List<Point3d> Vertices { get; } = new List<Point3d>();

        /// <summary>Vertex indices of each face; a triangle repeats its last index.</summary>
        public List<int[]> Faces { get; } = new List<int[]>();

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            foreach (var face in other.Faces)
                Faces.Add(Array.ConvertAll(face, i => i + offset));
        }

        /// <summary>
        /// Always returns null in this stub, unlike RhinoCommon, which meshes the Brep and returns
        /// the meshes.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => null;
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Parameter of the first hit of the ray on the mesh's triangles, negative on a miss.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = -1;
            foreach (var f in mesh.Faces)
            {
                for (int k = 2; k < f.Length; k++)
                {
                    double t = RayTriangle(ray, mesh.Vertices[f[0]], mesh.Vertices[f[k - 1]], mesh.Vertices[f[k]]);
                    if (t >= 0 && (best < 0 || t < best)) best = t;
                }
            }
            return best;
        }

        private static double RayTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c)
        {
            Vector3d e1 = b - a, e2 = c - a;
            var p = Vector3d.Cross(ray.Direction, e2);
            double det = Vector3d.Dot(e1, p);
            if (Math.Abs(det) < 1e-12) return -1;
            var s = ray.Position - a;
            double u = Vector3d.Dot(s, p) / det;
            var q = Vector3d.Cross(s, e1);
            double v = Vector3d.Dot(ray.Direction, q) / det;
            if (u < 0 || v < 0 || u + v > 1) return -1;
            return Vector3d.Dot(e2, q) / det;
        }
    }
}
