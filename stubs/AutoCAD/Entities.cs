// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): the entity types, written
// only for what this suite calls. Each entity holds the values the suite reads, as given to it.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public string Linetype { get; set; } = "ByLayer";

        // The block table record the entity was appended to.
        public ObjectId BlockId { get; internal set; }
    }

    public abstract class Curve : Entity
    {
        /// <summary>
        /// Every curve answers Length here; in AutoCAD, Curve itself has no Length property, and a
        /// general curve's length is measured through its parameters instead.
        /// </summary>
        public abstract double Length { get; }

        // The sum of the segment lengths from vertex to vertex.
        internal static double PathLength(IReadOnlyList<Point3d> vertices)
        {
            double length = 0;
            for (int i = 1; i < vertices.Count; i++)
                length += vertices[i - 1].DistanceTo(vertices[i]);
            return length;
        }
    }

    public class Line : Curve
    {
        public Line(Point3d startPoint, Point3d endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public override double Length => StartPoint.DistanceTo(EndPoint);
    }

    public class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        // Counter-clockwise sweep from StartAngle to EndAngle, in (0, 2π].
        public double TotalAngle
        {
            get
            {
                double sweep = (EndAngle - StartAngle) % (2 * Math.PI);
                return sweep <= 0 ? sweep + 2 * Math.PI : sweep;
            }
        }

        public override double Length => Radius * TotalAngle;
    }

    public class Polyline : Curve
    {
        private readonly List<Point3d> _vertices;

        /// <summary>
        /// Segments here are always straight and the shape never closes; AutoCAD's Polyline is
        /// built empty and filled with AddVertexAt, and each vertex's bulge can make its segment an
        /// arc.
        /// </summary>
        public Polyline(IEnumerable<Point3d> vertices) => _vertices = vertices.ToList();
        public Polyline(params Point3d[] vertices) : this((IEnumerable<Point3d>)vertices) { }

        public override double Length => PathLength(_vertices);
    }

    public class Polyline3d : Curve
    {
        private readonly List<Point3d> _vertices;

        public Polyline3d(IEnumerable<Point3d> vertices) => _vertices = vertices.ToList();
        public Polyline3d(params Point3d[] vertices) : this((IEnumerable<Point3d>)vertices) { }

        public override double Length => PathLength(_vertices);
    }

    public class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
        }

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; }
        public double Radius { get; set; }
        public override double Length => 2 * Math.PI * Radius;
    }

    // A full ellipse.
    public class Ellipse : Curve
    {
        /// <summary>
        /// Takes both radii and is always full here; AutoCAD's Ellipse is built from a normal, a
        /// major-axis vector, a radius ratio and start and end angles.
        /// </summary>
        public Ellipse(Point3d center, double majorRadius, double minorRadius)
        {
            Center = center;
            MajorRadius = majorRadius;
            MinorRadius = minorRadius;
        }

        public Point3d Center { get; set; }
        public double MajorRadius { get; set; }
        public double MinorRadius { get; set; }

        // Ramanujan's approximation of the circumference.
        public override double Length
        {
            get
            {
                double a = MajorRadius, b = MinorRadius;
                return Math.PI * (3 * (a + b) - Math.Sqrt((3 * a + b) * (a + 3 * b)));
            }
        }
    }

    public class DBPoint : Entity
    {
        public DBPoint(Point3d position) => Position = position;

        public Point3d Position { get; set; }
    }

    public readonly struct Solid3dMassProperties
    {
        public Solid3dMassProperties(double volume) => Volume = volume;

        public double Volume { get; }
    }

    public class Solid3d : Entity
    {
        /// <summary>
        /// Settable here and holding only Volume, as Region's Area and Perimeter and Hatch's Area
        /// are settable too; AutoCAD computes all of these from the geometry and offers no setters.
        /// </summary>
        public Solid3dMassProperties MassProperties { get; set; }

        // The faces that Explode gives: regions or surfaces.
        public List<DBObject> Faces { get; set; } = new();

        public void Explode(DBObjectCollection entitySet) => entitySet.AddRange(Faces);
    }

    public class Region : Entity
    {
        public double Area { get; set; }
        public double Perimeter { get; set; }

        // The boundary curves that Explode gives.
        public List<Curve> Curves { get; set; } = new();

        public void Explode(DBObjectCollection entitySet) => entitySet.AddRange(Curves);
    }

    public class Surface : Entity
    {
        // The boundary curves that Explode gives.
        public List<Curve> Curves { get; set; } = new();

        public void Explode(DBObjectCollection entitySet) => entitySet.AddRange(Curves);
    }

    public class Hatch : Entity
    {
        public double Area { get; set; }

        // The boundary loops, outer and islands.
        public List<HatchLoop> Loops { get; set; } = new();
        public int NumberOfLoops => Loops.Count;

        public HatchLoop GetLoopAt(int loopIndex) => Loops[loopIndex];
    }

    // A boundary loop: either bulged vertices (a polyline loop) or curves.
    public class HatchLoop
    {
        public HatchLoop(BulgeVertexCollection polyline) => Polyline = polyline;
        public HatchLoop(Curve2dCollection curves) => Curves = curves;

        public bool IsPolyline => Polyline != null;
        public BulgeVertexCollection? Polyline { get; }
        public Curve2dCollection? Curves { get; }
    }

    public class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge)
        {
            Vertex = vertex;
            Bulge = bulge;
        }

        public Point2d Vertex { get; }
        public double Bulge { get; }
    }

    public class BulgeVertexCollection : List<BulgeVertex> { }

    // A three-sided face repeats its third vertex as the fourth.
    public class Face : Entity
    {
        private readonly Point3d[] _vertices;

        public Face(Point3d vertex0, Point3d vertex1, Point3d vertex2, Point3d vertex3) =>
            _vertices = new[] { vertex0, vertex1, vertex2, vertex3 };

        public Point3d GetVertexAt(short index) => _vertices[index];
    }

    public class SubDMesh : Entity
    {
        public Point3dCollection Vertices { get; private set; } = new();

        // Each face is a vertex count followed by that many indices into Vertices.
        public Int32Collection FaceArray { get; private set; } = new();

        /// <summary>
        /// smoothLevel is ignored here, whereas AutoCAD smooths the mesh to that level.
        /// </summary>
        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel)
        {
            Vertices = vertexArray;
            FaceArray = indexArray;
        }

        public Point3d GetVertexAt(int index) => Vertices[index];
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
    }

    public class MLeader : Entity
    {
        public MText? MText { get; set; }
    }
}
