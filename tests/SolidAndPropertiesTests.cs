/*
 * Checks three desktop helpers against the host's drawing and registry types. SolidHelper turns a
 * solid's face curves into an ordered, de-duplicated polyline, raised or lowered by each section's
 * minor radius. SummaryInfoWriter splits a property map into the drawing's standard summary fields
 * and its custom table. PropertiesFileReader maps a synced web URL to a local folder through
 * per-user sync-engine registry keys, then reads a workbook in that folder. The Desktop collection
 * keeps these tests from running alongside other tests that swap the active document.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Win32;
using OfficeDocProps.Shared;
using telvaRel.Common;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[Collection("Desktop")]
public class SolidAndPropertiesTests
{
    [Fact]
    public void SolidPointsAreDeduplicatedOrderedAlongTheSolidAndOffsetByTheMinorRadius()
    {
        // Faces out of order along X, one circle repeated within the tolerance, the end an ellipse.
        var solid = new Solid3d
        {
            Faces =
            {
                new Autodesk.AutoCAD.DatabaseServices.Surface { Curves = { new Circle(new Point3d(5, 0, 0), Vector3d.ZAxis, 0.5), new Circle(new Point3d(0, 0, 0), Vector3d.ZAxis, 0.5) } },
                new Region { Curves = { new Ellipse(new Point3d(10, 0, 0), 0.7, 0.3), new Circle(new Point3d(5.0004, 0, 0), Vector3d.ZAxis, 0.5) } },
            }
        };

        // The centre points come back in order along X. The circle at x=5.0004 is merged into the
        // one at x=5, so the duplicate tolerance is wider than 0.0004. The last point is the
        // ellipse's centre.
        Assert.Equal("(0,0,0) (5,0,0) (10,0,0)", string.Join(" ", SolidHelper.ExtractPolylinePoints(solid, SolidHelper.PolylinePosition.Center)));
        // Top adds each section's minor radius to Z: 0.5 for the circles of radius 0.5, and 0.3,
        // the smaller of the ellipse's two figures (0.7 and 0.3).
        Assert.Equal("(0,0,0.5) (5,0,0.5) (10,0,0.3)", string.Join(" ", SolidHelper.ExtractPolylinePoints(solid, SolidHelper.PolylinePosition.Top)));
        // Bottom subtracts the same radii, giving -0.5 and -0.3.
        Assert.Equal("(0,0,-0.5) (5,0,-0.5) (10,0,-0.3)", string.Join(" ", SolidHelper.ExtractPolylinePoints(solid, SolidHelper.PolylinePosition.Bottom)));
    }

    [Fact]
    public void SummaryInfoTakesStandardKeysAndAddsOrOverwritesCustomKeys()
    {
        var db = new Database();
        // The drawing starts with two custom keys, so the test can show the write doing three
        // things: overwriting one ('Project No' goes from P-1 to P-2), leaving the other alone,
        // and appending 'Drawn by'.
        db.SummaryInfo = new DatabaseSummaryInfoBuilder { CustomPropertyTable = { ["Project No"] = "P-1", ["Phase"] = "Design" } }.ToDatabaseSummaryInfo();
        // The writer is given no database, so it reaches this drawing through the active document
        // set here.
        Application.DocumentManager.MdiActiveDocument = new Document(db);

        new SummaryInfoWriter().WriteDwgProperties(new Dictionary<string, string>
        {
            ["Title"] = "T", ["Subject"] = "S", ["Author"] = "A", ["Keywords"] = "K", ["Comments"] = "C", ["Hyperlink Base"] = "H",
            ["Project No"] = "P-2", ["Drawn by"] = "JD",
        });

        var info = db.SummaryInfo;
        Assert.Equal("T S A K C H", string.Join(" ", info.Title, info.Subject, info.Author, info.Keywords, info.Comments, info.HyperlinkBase));
        Assert.Equal(new Dictionary<string, string> { ["Project No"] = "P-2", ["Phase"] = "Design", ["Drawn by"] = "JD" }, info.CustomPropertyTable);
    }

    [Fact]
    public void OneDriveUrlResolvesThroughTheLongestMatchingNamespace()
    {
        // Two sync roots, one inside the other; only the inner one's folder holds a Documents.xlsx.
        string site = $"https://contoso-{Guid.NewGuid():N}.sharepoint.com/sites/bridge/";
        string inner = Path.Combine(Path.GetTempPath(), "onedrive-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(inner);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Documents.xlsx"), Path.Combine(inner, "Documents.xlsx"));
        // The outer key's URL is a prefix of the inner one's, so a resolver that took the first
        // prefix match would look in the temp folder instead. The random site host keeps these
        // keys from matching any other registered entry.
        var keys = new[] { (name: Guid.NewGuid().ToString("N"), url: site, mount: Path.GetTempPath()), (name: Guid.NewGuid().ToString("N"), url: site + "Shared%20Documents", mount: inner) };
        const string providers = @"SOFTWARE\SyncEngines\Providers\OneDrive\";
        // Records whether the sync-engines key already existed. If it did, cleanup removes only
        // the two added subkeys; if not, cleanup removes the whole tree the test created.
        bool hadProviders = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SyncEngines") != null;
        try
        {
            foreach (var key in keys)
                using (var k = Registry.CurrentUser.CreateSubKey(providers + key.name))
                {
                    k.SetValue("UrlNamespace", key.url);
                    k.SetValue("MountPoint", key.mount);
                }
            var reader = new PropertiesFileReader();

            // The title comes from the workbook row for sample.dwg, which is found through the
            // inner mount point.
            Assert.Equal("Sample drawing", reader.GetProperties(site + "Shared%20Documents/sample.dwg")!["Title"]);
            // A file with no workbook row gives null rather than an empty map.
            Assert.Null(reader.GetProperties(site + "Shared%20Documents/missing.dwg"));
            // A host that falls under no registered namespace also gives null.
            Assert.Null(reader.GetProperties($"https://fabrikam-{Guid.NewGuid():N}.sharepoint.com/sample.dwg"));
        }
        finally
        {
            foreach (var key in keys) Registry.CurrentUser.DeleteSubKeyTree(hadProviders ? providers + key.name : @"SOFTWARE\SyncEngines", false);
            Directory.Delete(inner, true);
        }
    }
}
