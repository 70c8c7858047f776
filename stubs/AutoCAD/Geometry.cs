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

    public readonly struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public double GetDistanceTo(Point2d point) => Math.Sqrt((X - point.X) * (X - point.X) + (Y - point.Y) * (Y - point.Y));
    }

    public readonly struct Interval
    {
        public Interval(double lowerBound, double upperBound)
        {
            LowerBound = lowerBound;
            UpperBound = upperBound;
        }

        public double LowerBound { get; }
        public double UpperBound { get; }
    }

    public abstract class Curve2d
    {
        public abstract Interval GetInterval();
        public abstract double GetLength(double fromParameter, double toParameter);
    }

    // Parameter 0 at the start point, 1 at the end point.
    public class LineSegment2d : Curve2d
    {
        public LineSegment2d(Point2d startPoint, Point2d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }

        public override Interval GetInterval() => new Interval(0, 1);
        public override double GetLength(double fromParameter, double toParameter) =>
            StartPoint.GetDistanceTo(EndPoint) * Math.Abs(toParameter - fromParameter);
    }

    /// <summary>
    /// These collections derive from List here, so every List member works on them; AutoCAD's
    /// Curve2dCollection, Point3dCollection and Int32Collection are separate collection classes
    /// without members such as AddRange or Sort.
    /// </summary>
    public class Curve2dCollection : List<Curve2d> { }

    public class Point3dCollection : List<Point3d> { }

    public class Int32Collection : List<int> { }
}
