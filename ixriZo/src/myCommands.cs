/*
 * Evaluates per-row calculation formulas against a drawing object and gates every plugin command
 * on a licence state. ResolveCalcValue first replaces [object:prop] tokens with values that
 * ResolveObjectValue reads off the entity. It then replaces quoted column names with row values,
 * which may themselves be object tokens, and passes the resulting arithmetic to DataTable.Compute.
 * Face and mesh areas are built from triangles by TriangleArea. PluginExtension runs the licence
 * check when the plugin loads and keeps a static failure flag. Commands are expected to call
 * BeginCommand first, which combines that flag with the live licence state and logs the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Data;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Exception = System.Exception;
using DataTable = System.Data.DataTable;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Surface = Autodesk.Civil.DatabaseServices.Surface;

namespace ixriZo
{
    public class myCommands
    {
        /// <summary>
        /// Tells whether the plugin is licensed, with the licence helper's status message. It runs
        /// while unlicensed too, so it does not go through BeginCommand.
        /// </summary>
        [CommandMethod("CHECKLICENSE")]
        public void CheckLicense()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
                return;

            doc.Editor.WriteMessage(PluginExtension.IsPluginLicensed
                ? "\nixriZo: the plugin is licensed."
                : "\nixriZo: the plugin is not licensed.");
            if (!string.IsNullOrEmpty(telvaRel.Common.LicenseHelper.StatusMessage))
                doc.Editor.WriteMessage("\n" + telvaRel.Common.LicenseHelper.StatusMessage);
        }

        /// <summary>
        /// Evaluates a formula against one object and a row typed as Name=Value answers, which end
        /// at an empty answer.
        /// </summary>
        [CommandMethod("CALCVALUE")]
        public void CalcValue()
        {
            Editor ed;
            if (!PluginExtension.BeginCommand("CALCVALUE", out ed)) return;

            PromptEntityResult entRes = ed.GetEntity("\nSelect object: ");
            if (entRes.Status != PromptStatus.OK) return;
            PromptResult exprRes = ed.GetString(new PromptStringOptions("\nFormula: ") { AllowSpaces = true });
            if (exprRes.Status != PromptStatus.OK) return;

            var rowData = new Dictionary<string, string>();
            PromptResult rowRes;
            while ((rowRes = ed.GetString(new PromptStringOptions("\nRow value (Name=Value, Enter to finish): ") { AllowSpaces = true })).Status == PromptStatus.OK
                   && rowRes.StringResult.Length > 0)
            {
                var pair = rowRes.StringResult.Split('=', 2);
                rowData[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : "";
            }

            Database db = HostApplicationServices.WorkingDatabase;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(entRes.ObjectId, OpenMode.ForRead);
                try
                {
                    ed.WriteMessage("\nResult: " + ResolveCalcValue(exprRes.StringResult, rowData, ent));
                }
                catch (InvalidOperationException ex)
                {
                    ed.WriteMessage("\n" + ex.Message);
                }
                tr.Commit();
            }
        }

        private static string ResolveCalcValue(string calcExpr, Dictionary<string, string> rowData, Entity ent)
        {
            // Object tokens are replaced first. A token the entity cannot supply stays in the text
            // as written, and Compute then fails on it, which produces the arithmetic error below.
            string resolvedExpr = Regex.Replace(
                calcExpr,
                @"\[object:[^\]]+\]",
                m => ResolveObjectValue(ent, m.Value) ?? m.Value);

            // Lookup failures are recorded here while the replacement goes on with "0" in their
            // place. The exception is thrown only after every column is replaced, so only the last
            // failing column is reported.
            string? calcError = null;
            resolvedExpr = Regex.Replace(
                resolvedExpr,
                @"""([^""]+)""",
                m =>
                {
                    string colName = m.Groups[1].Value;
                    // Column names match without regard to case. If two keys differ only in case,
                    // the first in dictionary order wins. A missing key yields a default pair
                    // whose Value is null.
                    string value = rowData.FirstOrDefault(kv =>
                        kv.Key.Equals(colName, StringComparison.OrdinalIgnoreCase)).Value;

                    // An empty cell is treated the same as a missing column.
                    if (string.IsNullOrEmpty(value))
                    {
                        calcError = $"column '{colName}' not found in row data";
                        return "0";
                    }

                    // A cell may hold an object token such as "[object:volume]". It is resolved
                    // against the same entity, so a column can refer to an object value
                    // indirectly.
                    if (value.StartsWith("[") && value.EndsWith("]") &&
                        value[1..^1].StartsWith("object:", StringComparison.OrdinalIgnoreCase))
                    {
                        string? resolved = ResolveObjectValue(ent, value);
                        if (resolved == null)
                        {
                            calcError = $"could not resolve '{value}' for column '{colName}'";
                            return "0";
                        }
                        return resolved;
                    }

                    return value;
                });

            if (calcError != null)
                throw new InvalidOperationException(calcError);

            try
            {
                var table = new DataTable();
                // The text is evaluated as a DataColumn expression, so only that syntax is
                // accepted. Inserted numbers use '.' as the decimal separator, matching the
                // invariant-culture conversion here.
                var result = table.Compute(resolvedExpr, null);
                double dblResult = Convert.ToDouble(result, CultureInfo.InvariantCulture);
                return dblResult.ToString("F2", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"arithmetic error in '{calcExpr}' (resolved: '{resolvedExpr}'): {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Takes the whole bracketed token, for example "[object: Length ]". The outer characters
        /// are dropped, and the text after the first colon is trimmed and lowercased. Returns null
        /// for an unknown property or an entity type without it. For area requests on grid surfaces
        /// it throws instead, so the caller reports that specific message.
        /// </summary>
        private static string? ResolveObjectValue(Entity ent, string expression)
        {
            var parts = expression[1..^1].Split(':', 2);
            if (parts.Length != 2 || !parts[0].Trim().Equals("object", StringComparison.OrdinalIgnoreCase))
                return null;

            string prop = parts[1].Trim().ToLowerInvariant();

            switch (prop)
            {
                // Volume is formatted with four decimals; the other measures use two.
                case "volume":
                    if (ent is Solid3d solid)
                        return solid.MassProperties.Volume.ToString("F4", CultureInfo.InvariantCulture);
                    return null;

                // Types are tested in order. A TIN surface gives its plan (2D) area here, while
                // area3d gives its draped area.
                case "area":
                    if (ent is Hatch hatch)
                        return hatch.Area.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is Region region)
                        return region.Area.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is Face face)
                        return FaceArea(face).ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is SubDMesh mesh)
                        return MeshArea(mesh).ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is TinSurface terrain2d)
                        return terrain2d.GetTerrainProperties().SurfaceArea2D.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is GridSurface)
                        throw new InvalidOperationException("[object:area] is not supported for Grid surfaces.");
                    return null;

                case "area3d":
                    if (ent is TinSurface terrain3d)
                        return terrain3d.GetTerrainProperties().SurfaceArea3D.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is GridSurface)
                        throw new InvalidOperationException("[object:area3d] is not supported for Grid surfaces.");
                    return null;

                // Only these four curve types are measured; any other curve returns null.
                case "length":
                    if (ent is Polyline pline) return pline.Length.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is Polyline3d pline3d) return pline3d.Length.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is Line line) return line.Length.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is Arc arc) return arc.Length.ToString("F2", CultureInfo.InvariantCulture);
                    return null;

                case "perimeter":
                    if (ent is Region regionP)
                        return regionP.Perimeter.ToString("F2", CultureInfo.InvariantCulture);
                    if (ent is Hatch hatchP)
                        return HatchPerimeter(hatchP).ToString("F2", CultureInfo.InvariantCulture);
                    return null;

                // These two return text rather than a number, and the text is inserted into the
                // formula without quotes.
                case "layer":
                    return ent.Layer;

                case "handle":
                    return ent.Handle.ToString();

                default:
                    return null;
            }
        }

        /// <summary>
        /// A face always has four vertices, and a three-sided face repeats its third vertex as the
        /// fourth. The second triangle is therefore added only when v3 differs from v2. Example:
        /// the square (0,0),(1,0),(1,1),(0,1) gives 0.5 + 0.5 = 1.
        /// </summary>
        private static double FaceArea(Face face)
        {
            Point3d v0 = face.GetVertexAt(0);
            Point3d v1 = face.GetVertexAt(1);
            Point3d v2 = face.GetVertexAt(2);
            Point3d v3 = face.GetVertexAt(3);

            double area = TriangleArea(v0, v1, v2);
            if (!v3.IsEqualTo(v2))
                area += TriangleArea(v0, v2, v3);
            return area;
        }

        /// <summary>
        /// FaceArray is a flat list in which each face is a vertex count followed by that many
        /// vertex indices. A face of n ≥ 3 vertices is fanned from its first vertex into n−2
        /// triangles. For example, the entry 4,a,b,c,d gives triangles (a,b,c) and (a,c,d). Faces
        /// with fewer than three vertices are skipped by advancing past their indices.
        /// </summary>
        private static double MeshArea(SubDMesh mesh)
        {
            var faceArray = mesh.FaceArray;
            double totalArea = 0;
            int i = 0;
            while (i < faceArray.Count)
            {
                int n = faceArray[i++];
                if (n < 3) { i += n; continue; }

                int first = faceArray[i];
                var v0 = mesh.GetVertexAt(first);
                for (int k = 1; k < n - 1; k++)
                {
                    var v1 = mesh.GetVertexAt(faceArray[i + k]);
                    var v2 = mesh.GetVertexAt(faceArray[i + k + 1]);
                    totalArea += TriangleArea(v0, v1, v2);
                }
                i += n;
            }
            return totalArea;
        }

        /// <summary>
        /// The sum of the boundary loops' lengths. A polyline loop closes back to its first vertex;
        /// a segment with bulge b is an arc of angle 4·atan(b), of length chord·angle / (2·sin(angle/2)).
        /// Any other loop is the sum of its curves' lengths.
        /// </summary>
        private static double HatchPerimeter(Hatch hatch)
        {
            double perimeter = 0;
            for (int i = 0; i < hatch.NumberOfLoops; i++)
            {
                HatchLoop loop = hatch.GetLoopAt(i);
                if (loop.IsPolyline)
                {
                    BulgeVertexCollection vertices = loop.Polyline;
                    for (int k = 0; k < vertices.Count; k++)
                    {
                        double chord = vertices[k].Vertex.GetDistanceTo(vertices[(k + 1) % vertices.Count].Vertex);
                        double angle = 4 * Math.Atan(vertices[k].Bulge);
                        perimeter += angle == 0 ? chord : chord * angle / (2 * Math.Sin(angle / 2));
                    }
                }
                else
                {
                    foreach (Curve2d curve in loop.Curves)
                        perimeter += curve.GetLength(curve.GetInterval().LowerBound, curve.GetInterval().UpperBound);
                }
            }
            return perimeter;
        }

        /// <summary>
        /// Half the length of the cross product of two edges. Example: (0,0,0),(2,0,0),(0,3,0)
        /// gives |(0,0,6)| / 2 = 3. Only the length is used, so vertex order does not matter.
        /// </summary>
        private static double TriangleArea(Point3d a, Point3d b, Point3d c)
        {
            var ab = b - a;
            var ac = c - a;
            var cross = ab.CrossProduct(ac);
            return cross.Length / 2.0;
        }

        /// <summary>
        /// Returns "Surface" for any Civil 3D surface type, otherwise an empty string.
        /// </summary>
        private static string GetEntityObjectType(Entity ent)
        {
            if (ent is Surface)
                return "Surface";
            return "";
        }
    }

    // ---------------------------------------------------------
    // plugin extension - license check and command tracking
    // ---------------------------------------------------------
    public class PluginExtension : IExtensionApplication
    {
        /// <summary>
        /// Set only when Initialize throws. Once true, IsPluginLicensed stays false for the rest of
        /// the session, whatever the licence helper reports.
        /// </summary>
        private static bool _initFailed = false;

        private static readonly telvaRel.Common.LoggingHelper _logger = new telvaRel.Common.LoggingHelper();

        /// <summary>
        /// Evaluated on every read, so a licence that lapses after startup also blocks commands.
        /// </summary>
        public static bool IsPluginLicensed
        {
            get { return !_initFailed && telvaRel.Common.LicenseHelper.IsLicensedNow(); }
        }

        /// <summary>
        /// The host calls this synchronously, so it returns at the first await that does not
        /// complete at once and finishes later. Commands run before that point depend only on
        /// IsLicensedNow. Exceptions raised after an await are still caught below.
        /// </summary>
        public async void Initialize()
        {
            try
            {
                // Wait for the startup license check
                bool licensed = await telvaRel.Common.LicenseHelper.CheckOnStartupAsync();
                if (licensed)
                { 
                    // The daily log flush runs only with a valid licence, and before the load
                    // message.
                    await _logger.FlushIfNewDayAsync(Environment.UserName, telvaRel.Common.LicenseHelper.GetCurrentDomainName());
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        doc.Editor.WriteMessage("\nixriZo loaded successfully.");
                        if (!string.IsNullOrEmpty(telvaRel.Common.LicenseHelper.StatusMessage))
                            doc.Editor.WriteMessage("\n" + telvaRel.Common.LicenseHelper.StatusMessage);
                    }
                }
                else
                {
                    // License invalid - disable all commands (checked in BeginCommand)
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                        "ixriZo License Error!\n\n" +
                        "The plugin license is invalid or has expired.\n" +
                        "All plugin commands will be disabled.\n\n" +
                        "Please contact support: support@licensing.example");

                    // This branch leaves _initFailed false, so commands are blocked only as far as
                    // IsLicensedNow reports the licence as invalid.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        doc.Editor.WriteMessage("\n========================================");
                        doc.Editor.WriteMessage("\nixriZo: LICENSE VALIDATION FAILED");
                        doc.Editor.WriteMessage("\nAll plugin features disabled.");
                        doc.Editor.WriteMessage("\n========================================");
                    }
                }
            }
            catch (Exception ex)
            {
                // If an exception occurs, disable all commands
                _initFailed = true;

                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(
                    "ixriZo Initialization Error!\n\n" +
                    "Error: " + ex.Message + "\n\n" +
                    "Plugin features will be disabled.");

                // MdiActiveDocument can be null when no drawing is open, so the editor write is
                // guarded.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage("\nixriZo initialization error: " + ex.Message);
                }
            }
        }

        // Track a plugin command usage
        public static void TrackCommand(string command)
        {
            _logger.Track(command);
        }

        /// <summary>
        /// Standard command gate: obtains the editor, checks the license and
        /// tracks the command. Returns false when the command must not run.
        ///
        /// Usage inside any command:
        ///   Editor ed;
        ///   if (!PluginExtension.BeginCommand("MyCommand", out ed)) return;
        /// </summary>
        public static bool BeginCommand(string command, out Editor ed)
        {
            // An out parameter must be assigned on every path. Callers therefore get null when no
            // document or editor is active.
            ed = null;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc?.Editor == null)
                return false;

            ed = doc.Editor;

            // The licence is checked before tracking, so refused commands are never logged.
            if (!IsPluginLicensed)
            {
                ed.WriteMessage($"\nixriZo: {command} is disabled - the plugin license could not be validated.");
                ed.WriteMessage("\nRun CHECKLICENSE for details.");
                return false;
            }

            // Runs only for permitted commands, before the usage is tracked.
            telvaRel.Common.LicenseHelper.RetryIfGrace();
            TrackCommand(command);
            return true;
        }

        public void Terminate()
        {
            try
            {
                // The goodbye message appears only while licensed. Any exception is written to the
                // editor instead of propagating to the host.
                if (IsPluginLicensed)
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        doc.Editor.WriteMessage("\nixriZo terminated successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    doc.Editor.WriteMessage("\nixriZo termination warning: " + ex.Message);
                }
            }
        }
    }
}
