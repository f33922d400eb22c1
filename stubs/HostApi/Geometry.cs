// Stand-in for the CAD host program's geometry API (namespace Rhino.Geometry and Rhino.RhinoMath):
// only the types and members that the plug-in and the example call. The arithmetic is real.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino
{
    public static class RhinoMath
    {
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        static readonly uint[] table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        public static uint CRC32(uint currentRemainder, byte[] buffer)
        {
            uint crc = ~currentRemainder;
            foreach (var b in buffer)
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        public static uint CRC32(uint currentRemainder, int value) => CRC32(currentRemainder, BitConverter.GetBytes(value));
        public static uint CRC32(uint currentRemainder, double value) => CRC32(currentRemainder, BitConverter.GetBytes(value));
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public double Length => Math.Sqrt(SquareLength);

        public bool Unitize()
        {
            double length = Length;
            if (length <= 0)
                return false;
            X /= length; Y /= length; Z /= length;
            return true;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Point3d operator +(Vector3d v, Point3d p) => p + v;
    }

    public struct Vector2d
    {
        public double X, Y;
        public Vector2d(double x, double y) { X = x; Y = y; }
    }

    public struct Point3f
    {
        public float X, Y, Z;
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Vector3f
    {
        public float X, Y, Z;
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct Point2f
    {
        public float X, Y;
        public Point2f(float x, float y) { X = x; Y = y; }
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Length => T1 - T0;
        public double ParameterAt(double normalized) => T0 + normalized * Length;
        public double NormalizedParameterAt(double value) => Length == 0 ? 0 : (value - T0) / Length;
    }

    /// <summary>A 4x4 matrix; a point is a column vector multiplied on the right.</summary>
    public struct Transform
    {
        public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

        public Transform(double diagonal) : this()
        {
            M00 = M11 = M22 = M33 = diagonal;
        }

        public static Transform Identity => new Transform(1.0);

        double[] ToArray() => new[] { M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33 };

        static Transform FromArray(double[] a) => new Transform
        {
            M00 = a[0], M01 = a[1], M02 = a[2], M03 = a[3], M10 = a[4], M11 = a[5], M12 = a[6], M13 = a[7],
            M20 = a[8], M21 = a[9], M22 = a[10], M23 = a[11], M30 = a[12], M31 = a[13], M32 = a[14], M33 = a[15],
        };

        public static Transform operator *(Transform a, Transform b)
        {
            var x = a.ToArray();
            var y = b.ToArray();
            var p = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        p[r * 4 + c] += x[r * 4 + k] * y[k * 4 + c];
            return FromArray(p);
        }

        public static Point3d operator *(Transform t, Point3d p)
        {
            double w = t.M30 * p.X + t.M31 * p.Y + t.M32 * p.Z + t.M33;
            if (w == 0)
                w = 1;
            return new Point3d((t.M00 * p.X + t.M01 * p.Y + t.M02 * p.Z + t.M03) / w,
                               (t.M10 * p.X + t.M11 * p.Y + t.M12 * p.Z + t.M13) / w,
                               (t.M20 * p.X + t.M21 * p.Y + t.M22 * p.Z + t.M23) / w);
        }

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
            return t;
        }

        public static Transform Diagonal(Vector3d diagonal)
        {
            var t = Identity;
            t.M00 = diagonal.X; t.M11 = diagonal.Y; t.M22 = diagonal.Z;
            return t;
        }

        /// <summary>Rotation about the axis through the center, by the right-hand rule.</summary>
        public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
        {
            axis.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t1 = 1 - c;
            double x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r.M00 = t1 * x * x + c; r.M01 = t1 * x * y - s * z; r.M02 = t1 * x * z + s * y;
            r.M10 = t1 * x * y + s * z; r.M11 = t1 * y * y + c; r.M12 = t1 * y * z - s * x;
            r.M20 = t1 * x * z - s * y; r.M21 = t1 * y * z + s * x; r.M22 = t1 * z * z + c;
            return Translation(new Vector3d(center)) * r * Translation(-new Vector3d(center));
        }

        /// <summary>Rotation about the Z axis through the center.</summary>
        public static Transform Rotation(double angleRadians, Point3d center) => Rotation(angleRadians, Vector3d.ZAxis, center);

        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            return ChangeBasis(plane, Plane.WorldXY) * Diagonal(new Vector3d(xScaleFactor, yScaleFactor, zScaleFactor)) * ChangeBasis(Plane.WorldXY, plane);
        }

        /// <summary>Maps coordinates relative to plane0 onto the same coordinates relative to plane1.</summary>
        public static Transform ChangeBasis(Plane plane0, Plane plane1)
        {
            var from = FromFrame(plane0);
            var to = FromFrame(plane1);
            // The inverse of an orthonormal frame is its transpose, with the origin moved back.
            var inverse = Identity;
            inverse.M00 = to.M00; inverse.M01 = to.M10; inverse.M02 = to.M20;
            inverse.M10 = to.M01; inverse.M11 = to.M11; inverse.M12 = to.M21;
            inverse.M20 = to.M02; inverse.M21 = to.M12; inverse.M22 = to.M22;
            return inverse * Translation(-new Vector3d(plane1.Origin)) * from;
        }

        static Transform FromFrame(Plane p)
        {
            var t = Identity;
            t.M00 = p.XAxis.X; t.M01 = p.YAxis.X; t.M02 = p.ZAxis.X; t.M03 = p.Origin.X;
            t.M10 = p.XAxis.Y; t.M11 = p.YAxis.Y; t.M12 = p.ZAxis.Y; t.M13 = p.Origin.Y;
            t.M20 = p.XAxis.Z; t.M21 = p.YAxis.Z; t.M22 = p.ZAxis.Z; t.M23 = p.Origin.Z;
            return t;
        }

        public float[] ToFloatArray(bool rowDominant)
        {
            var a = ToArray();
            var f = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    f[r * 4 + c] = (float)(rowDominant ? a[r * 4 + c] : a[c * 4 + r]);
            return f;
        }
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        public Plane(Point3d origin, Vector3d normal)
        {
            normal.Unitize();
            var x = Vector3d.CrossProduct(Math.Abs(normal.Z) > 0.9 ? Vector3d.YAxis : Vector3d.ZAxis, normal);
            if (Math.Abs(normal.Z) > 0.9)
                x = -x;
            x.Unitize();
            Origin = origin;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(normal, x);
            ZAxis = normal;
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            xDirection.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            Origin = origin;
            XAxis = xDirection;
            YAxis = Vector3d.CrossProduct(z, xDirection);
            ZAxis = z;
        }

        public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        /// <summary>a, b, c, d of a*x + b*y + c*z + d = 0.</summary>
        public double[] GetPlaneEquation() => new[] { ZAxis.X, ZAxis.Y, ZAxis.Z, -(ZAxis * new Vector3d(Origin)) };
    }

    public struct Circle
    {
        public Plane Plane;
        public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    }

    public struct Cylinder
    {
        public Circle BaseCircle;
        public double Height;
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; Height = height; }
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsQuad => C != D;
    }

    public class Mesh
    {
        public List<Point3f> Vertices { get; } = new List<Point3f>();
        public List<Vector3f> Normals { get; } = new List<Vector3f>();
        public List<Point2f> TextureCoordinates { get; } = new List<Point2f>();
        public List<MeshFace> Faces { get; } = new List<MeshFace>();

        /// <summary>A grid of xCount by yCount quads over the plane's ranges, facing the plane's normal.</summary>
        public static Mesh CreateFromPlane(Plane plane, Interval xInterval, Interval yInterval, int xCount, int yCount)
        {
            var mesh = new Mesh();
            for (int j = 0; j <= yCount; j++)
                for (int i = 0; i <= xCount; i++)
                {
                    var p = plane.PointAt(xInterval.ParameterAt(i / (double)xCount), yInterval.ParameterAt(j / (double)yCount));
                    mesh.Vertices.Add(new Point3f((float)p.X, (float)p.Y, (float)p.Z));
                    mesh.Normals.Add(new Vector3f((float)plane.ZAxis.X, (float)plane.ZAxis.Y, (float)plane.ZAxis.Z));
                    mesh.TextureCoordinates.Add(new Point2f(i / (float)xCount, j / (float)yCount));
                }
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                {
                    int a = j * (xCount + 1) + i;
                    mesh.Faces.Add(new MeshFace(a, a + 1, a + xCount + 2, a + xCount + 1));
                }
            return mesh;
        }

        /// <summary>The side of the cylinder as vertical by around quads, with outward normals.</summary>
        public static Mesh CreateFromCylinder(Cylinder cylinder, int vertical, int around)
        {
            var mesh = new Mesh();
            var plane = cylinder.BaseCircle.Plane;
            for (int j = 0; j <= vertical; j++)
                for (int i = 0; i < around; i++)
                {
                    double angle = 2 * Math.PI * i / around;
                    var radial = plane.XAxis * Math.Cos(angle) + plane.YAxis * Math.Sin(angle);
                    var p = plane.Origin + radial * cylinder.BaseCircle.Radius + plane.ZAxis * (cylinder.Height * j / vertical);
                    mesh.Vertices.Add(new Point3f((float)p.X, (float)p.Y, (float)p.Z));
                    mesh.Normals.Add(new Vector3f((float)radial.X, (float)radial.Y, (float)radial.Z));
                    mesh.TextureCoordinates.Add(new Point2f(i / (float)around, j / (float)vertical));
                }
            for (int j = 0; j < vertical; j++)
                for (int i = 0; i < around; i++)
                {
                    int a = j * around + i, b = j * around + (i + 1) % around;
                    mesh.Faces.Add(new MeshFace(a, b, b + around, a + around));
                }
            return mesh;
        }

        /// <summary>Averages the normals of vertices that share a position.</summary>
        public bool Weld(double angleToleranceRadians)
        {
            // Weld ignores the angle tolerance in this stub. It averages the normals of all
            // vertices that share a position, whatever the angle between them, and it never merges
            // or splits vertices. The host's Weld uses the angle to decide which edges stay
            // creased and which are welded.
            foreach (var group in Enumerable.Range(0, Vertices.Count).GroupBy(i => Vertices[i]))
            {
                var sum = new Vector3f();
                foreach (var i in group)
                {
                    sum.X += Normals[i].X; sum.Y += Normals[i].Y; sum.Z += Normals[i].Z;
                }
                var n = new Vector3d(sum.X, sum.Y, sum.Z);
                n.Unitize();
                foreach (var i in group)
                    Normals[i] = new Vector3f((float)n.X, (float)n.Y, (float)n.Z);
            }
            return true;
        }

        public bool SetTextureCoordinates(Rhino.Render.TextureMapping mapping, Transform xform, bool lazy)
        {
            TextureCoordinates.Clear();
            foreach (var v in Vertices)
            {
                var uvw = xform * mapping.Evaluate(new Point3d(v.X, v.Y, v.Z));
                TextureCoordinates.Add(new Point2f((float)uvw.X, (float)uvw.Y));
            }
            return true;
        }

        /// <summary>The host keeps the coordinates for the mapping; this stand-in has no cache.</summary>
        public void SetCachedTextureCoordinates(Rhino.Render.TextureMapping mapping, ref Transform xf)
        {
        }
    }

    public enum LightStyle { None, CameraDirectional, CameraPoint, CameraSpot, WorldDirectional, WorldPoint, WorldSpot, Ambient, WorldLinear, WorldRectangular }

    public class Light
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool IsEnabled { get; set; } = true;
        public LightStyle LightStyle { get; set; } = LightStyle.WorldPoint;
        public Point3d Location { get; set; }
        public Vector3d Direction { get; set; } = -Vector3d.ZAxis;
        public Vector3d Width { get; set; }
        public Vector3d Length { get; set; }
        public double Intensity { get; set; } = 1.0;
        public Color Diffuse { get; set; } = Color.White;
        public double SpotAngleRadians { get; set; } = Math.PI / 4;
        public double HotSpot { get; set; } = 0.5;
        public bool IsSpotLight => LightStyle == LightStyle.WorldSpot || LightStyle == LightStyle.CameraSpot;
        public bool IsDirectionalLight => LightStyle == LightStyle.WorldDirectional || LightStyle == LightStyle.CameraDirectional;
        public bool IsRectangularLight => LightStyle == LightStyle.WorldRectangular;
        public bool IsLinearLight => LightStyle == LightStyle.WorldLinear;

        public Light Duplicate() => (Light)MemberwiseClone();
    }
}
