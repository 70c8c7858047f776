// Stand-in for the Civil 3D .NET API (Autodesk.Civil.DatabaseServices), written only for what this
// suite calls. Surfaces hold the areas they are given.
namespace Autodesk.Civil.DatabaseServices
{
    public abstract class Surface : Autodesk.AutoCAD.DatabaseServices.Entity { }

    public class TerrainSurfaceProperties
    {
        public TerrainSurfaceProperties(double surfaceArea2D, double surfaceArea3D)
        {
            SurfaceArea2D = surfaceArea2D;
            SurfaceArea3D = surfaceArea3D;
        }

        public double SurfaceArea2D { get; }
        public double SurfaceArea3D { get; }
    }

    // Both surface kinds hold the two areas they are given.
    public abstract class TerrainSurface : Surface
    {
        private readonly TerrainSurfaceProperties _properties;

        protected TerrainSurface(double surfaceArea2D, double surfaceArea3D) =>
            _properties = new TerrainSurfaceProperties(surfaceArea2D, surfaceArea3D);

        public TerrainSurfaceProperties GetTerrainProperties() => _properties;
    }

    public class TinSurface : TerrainSurface
    {
        public TinSurface(double surfaceArea2D, double surfaceArea3D) : base(surfaceArea2D, surfaceArea3D) { }
    }

    public class GridSurface : TerrainSurface
    {
        public GridSurface(double surfaceArea2D, double surfaceArea3D) : base(surfaceArea2D, surfaceArea3D) { }
    }
}
