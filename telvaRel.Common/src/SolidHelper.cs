using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace telvaRel.Common
{
    public static class SolidHelper
    {
        private const double DuplicatePointTolerance = 0.001; // tolerance for duplicate point detection

        public enum PolylinePosition
        {
            Center,
            Top,
            Bottom
        }
      
        public static List<Point3d> ExtractPolylinePoints(Solid3d solid, PolylinePosition position)
        {
            var polylinePoints = new List<Point3d>();
            
            // Explode the solid into its parts
            var collection = new DBObjectCollection();
            solid.Explode(collection);

            // Process each face of the solid
            foreach (DBObject obj in collection)
            {
                var curveCollection = new DBObjectCollection();
                // If it's a region, get its boundary curves
                if (obj is Region region)
                {
                    region.Explode(curveCollection);
                    region.Dispose();
                }
                else if (obj is Surface surface)  // Handle PlaneSurface and other surface types
                {
                    surface.Explode(curveCollection);
                    surface.Dispose();
                }
                else 
                {
                    // Skip other object types
                    obj.Dispose();
                    continue;
                }

                // Extract points from each face
                ExtractPointsFromCurves(curveCollection, polylinePoints, position);
            }

            return RemoveDuplicatesAndSort(polylinePoints);
        }

        private static List<Point3d> RemoveDuplicatesAndSort(List<Point3d> points)
        {
            if (points.Count < 2) return points;

            // Remove duplicates based on proximity
            var uniquePoints = new List<Point3d>();
            foreach (var point in points)
            {
                bool isDuplicate = uniquePoints.Any(existing => 
                    existing.DistanceTo(point) < DuplicatePointTolerance);
                
                if (!isDuplicate)
                {
                    uniquePoints.Add(point);
                }
            }

            if (uniquePoints.Count < 2) return uniquePoints;

            // Find the two points that are furthest apart
            Point3d startPoint = uniquePoints[0];
            Point3d endPoint = uniquePoints[1];
            double maxDistance = startPoint.DistanceTo(endPoint);

            for (int i = 0; i < uniquePoints.Count; i++)
            {
                for (int j = i + 1; j < uniquePoints.Count; j++)
                {
                    double distance = uniquePoints[i].DistanceTo(uniquePoints[j]);
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        startPoint = uniquePoints[i];
                        endPoint = uniquePoints[j];
                    }
                }
            }

            // Calculate direction vector for sorting
            Vector3d pipeDirection = (endPoint - startPoint).GetNormal();

            // Sort points along the pipe direction
            return uniquePoints.OrderBy(p => 
                (p - startPoint).DotProduct(pipeDirection)
            ).ToList();
        }

        private static void ExtractPointsFromCurves(
            DBObjectCollection curveCollection, 
            List<Point3d> polylinePoints, 
            PolylinePosition position)
        {
            foreach (DBObject obj in curveCollection)
            {
                Point3d? point = null;

                if (obj is Circle circle)
                {
                    point = GetPointFromCircularCurve(circle.Center, circle.Radius, position);
                }
                else if (obj is Ellipse ellipse)
                {
                    // For ellipses, use the minor radius for consistent position calculation
                    var radius = ellipse.MinorRadius;
                    point = GetPointFromCircularCurve(ellipse.Center, radius, position);
                }
                
                // Add the point if we found one
                if (point.HasValue)
                {
                    polylinePoints.Add(point.Value);
                }
                
                obj.Dispose();
            }
        }

        private static Point3d GetPointFromCircularCurve(Point3d center, double radius, PolylinePosition position)
        {
            switch (position)
            {
                case PolylinePosition.Center:
                    return center;
                case PolylinePosition.Top:
                    // Use the consistent radius value for all curve types
                    return new Point3d(center.X, center.Y, center.Z + radius);
                case PolylinePosition.Bottom:
                    // Use the consistent radius value for all curve types
                    return new Point3d(center.X, center.Y, center.Z - radius);
                default:
                    return center;
            }
        }
    }
} 
