// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Geometry), written only for what this suite
// calls. The math is real.
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public readonly struct Point3d
    {
        private const double Tolerance = 1e-10;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public bool IsEqualTo(Point3d other) => DistanceTo(other) <= Tolerance;
        public double DistanceTo(Point3d other) => (this - other).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public readonly struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        // The zero vector has no direction and is returned unchanged.
        public Vector3d GetNormal()
        {
            double length = Length;
            return length == 0 ? this : this * (1 / length);
        }

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) =>
            new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.X * s, v.Y * s, v.Z * s);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public class Point3dCollection : List<Point3d> { }

    public class Int32Collection : List<int> { }
}
