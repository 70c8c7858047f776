using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;

namespace telvaRel.Common
{
    public static class PointHelper
    {
        /// <summary>
        /// Creates Point entities at the specified 3D coordinates.
        /// </summary>
        /// <param name="points">List of points to create.</param>
        /// <param name="db">The database to write the points to.</param>
        /// <param name="layerName">The layer to assign the points to.</param>
        /// <returns>The number of points created.</returns>
        public static int CreatePointsAtLocations(
            IEnumerable<Point3d> points,
            Database db,
            string layerName)
        {
            int createdCount = 0;

            // Get editor safely
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument?.Editor;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    foreach (Point3d p in points)
                    {
                        DBPoint dbp = null;
                        try
                        {
                            dbp = new DBPoint(p);
                            dbp.Layer = layerName;

                            ms.AppendEntity(dbp);
                            tr.AddNewlyCreatedDBObject(dbp, true);
                            createdCount++;
                        }
                        catch (System.Exception ex)
                        {
                            // Disposed here only while it is outside the database; once appended, the transaction owns it.
                            if (dbp != null && dbp.ObjectId.IsNull) dbp.Dispose();
                            ed?.WriteMessage(
                                $"\nWarning: Failed to create point at " +
                                $"({p.X:F3}, {p.Y:F3}, {p.Z:F3}): {ex.Message}");
                        }
                    }

                    tr.Commit();
                    return createdCount;
                }
                catch
                {
                    tr.Abort();
                    throw;
                }
            }
        }
    }
}
