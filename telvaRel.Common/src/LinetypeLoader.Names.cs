/*
 * Collects, in table order, the name of each linetype record in the working database. It reads the
 * table and every record through one transaction that changes nothing.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace telvaRel.Common
{
    public static partial class LinetypeLoader
    {
        /// <summary>
        /// The names in the active drawing's linetype table.
        /// </summary>
        public static List<string> GetLinetypeNames()
        {
            var names = new List<string>();
            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    // Each record is opened read-only through the same transaction, and the commit
                    // after the loop ends it.
                    names.Add(((LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name);
                }
                tr.Commit();
            }
            return names;
        }
    }
}
