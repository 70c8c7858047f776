/*
 * Example commands: each calls the library the way a plug-in command would, through the plug-in's
 * command gate first (VERSIONNOTICE, like CHECKLICENSE, without it), and prints what comes back.
 * Prompts are answered on the host's command line; the dialogs open as they would in AutoCAD.
 */
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ixriZo;
using nortaRex;
using OfficeDocProps.Shared;
using telvaRel.Common;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace HostExample
{
    public class ExampleCommands
    {
        /// <summary>Selects a text, edits it in the text dialog and writes the edited text back.</summary>
        [CommandMethod("EDITTEXT")]
        public void EditText()
        {
            if (!PluginExtension.BeginCommand("EDITTEXT", out Editor ed)) return;
            var info = TextHelper.SelectAndGetText(ed);
            if (info == null) return;
            ed.WriteMessage($"\n{info.Type} \"{info.TextString}\"" + (info.AttributeTag == null ? "" : $" tag {info.AttributeTag}"));
            using (var form = new TextEditForm(info.TextString, info.Type.ToString(), info.AttributeTag))
            {
                if (form.ShowDialog() != DialogResult.OK) return;
                ed.WriteMessage($"\nEdited text: \"{form.EditedText}\", updated: {TextHelper.UpdateText(info, form.EditedText, ed)}");
            }
        }

        /// <summary>Copies the text of one selected text entity into another.</summary>
        [CommandMethod("COPYTEXT")]
        public void CopyText()
        {
            if (!PluginExtension.BeginCommand("COPYTEXT", out Editor ed)) return;
            var source = TextHelper.SelectAndGetText(ed);
            if (source == null) return;
            ed.WriteMessage($"\nCopied: {TextHelper.CopyTextToTarget(source.TextString, ed)}");
        }

        /// <summary>Picks a linetype in the list dialog, the current one pre-selected.</summary>
        [CommandMethod("PICKLINETYPE")]
        public void PickLinetype()
        {
            if (!PluginExtension.BeginCommand("PICKLINETYPE", out Editor ed)) return;
            Database db = HostApplicationServices.WorkingDatabase;
            string current;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                current = ((LinetypeTableRecord)tr.GetObject(db.Celtype, OpenMode.ForRead)).Name;
                tr.Commit();
            }
            ed.WriteMessage($"\nCurrent linetype: {current}");
            ed.WriteMessage($"\nChosen linetype: {LinetypeLoader.PromptUserToSelectLinetype(current) ?? "(none)"}");
        }

        /// <summary>Places points along a solid at its centre line, top or bottom.</summary>
        [CommandMethod("SOLIDPOINTS")]
        public void SolidPoints()
        {
            if (!PluginExtension.BeginCommand("SOLIDPOINTS", out Editor ed)) return;
            PromptEntityResult solidRes = ed.GetEntity("\nSelect solid: ");
            if (solidRes.Status != PromptStatus.OK) return;
            PromptResult positionRes = ed.GetString(new PromptStringOptions("\nPosition [Center/Top/Bottom] <Center>: ") { DefaultValue = "Center" });
            if (positionRes.Status != PromptStatus.OK) return;
            if (!Enum.TryParse(positionRes.StringResult, true, out SolidHelper.PolylinePosition position))
            {
                ed.WriteMessage($"\nUnknown position \"{positionRes.StringResult}\".");
                return;
            }
            PromptResult layerRes = ed.GetString(new PromptStringOptions("\nLayer <POINTS>: ") { DefaultValue = "POINTS" });
            if (layerRes.Status != PromptStatus.OK) return;

            Database db = HostApplicationServices.WorkingDatabase;
            List<Autodesk.AutoCAD.Geometry.Point3d> points;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                if (tr.GetObject(solidRes.ObjectId, OpenMode.ForRead) is not Solid3d solid)
                {
                    ed.WriteMessage("\nThe object is not a solid.");
                    return;
                }
                points = SolidHelper.ExtractPolylinePoints(solid, position);
                tr.Commit();
            }
            int count = PointHelper.CreatePointsAtLocations(points, db, layerRes.StringResult);
            ed.WriteMessage($"\n{count} points created on layer {layerRes.StringResult}:");
            foreach (var point in points)
                ed.WriteMessage($"\n  {point}");
        }

        /// <summary>Writes the drawing's row of Documents.xlsx into its drawing properties.</summary>
        [CommandMethod("DOCPROPS")]
        public void DocProps()
        {
            if (!PluginExtension.BeginCommand("DOCPROPS", out Editor ed)) return;
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            var properties = new PropertiesFileReader().GetProperties(db.Filename);
            if (properties == null)
            {
                ed.WriteMessage($"\nNo properties found for {db.Filename}.");
                return;
            }
            new SummaryInfoWriter().WriteDwgProperties(properties);
            var info = db.SummaryInfo;
            ed.WriteMessage($"\nTitle: {info.Title}\nSubject: {info.Subject}\nAuthor: {info.Author}\nKeywords: {info.Keywords}\nComments: {info.Comments}\nHyperlink Base: {info.HyperlinkBase}");
            foreach (var property in info.CustomPropertyTable)
                ed.WriteMessage($"\nCustom {property.Key}: {property.Value}");
        }

        /// <summary>Reads the titleblock settings from a sheet of a workbook.</summary>
        [CommandMethod("TITLEBLOCK")]
        public void Titleblock()
        {
            if (!PluginExtension.BeginCommand("TITLEBLOCK", out Editor ed)) return;
            string defaultPath = Path.Combine(Path.GetDirectoryName(HostApplicationServices.WorkingDatabase.Filename)!, "Documents.xlsx");
            PromptResult pathRes = ed.GetString(new PromptStringOptions($"\nWorkbook <{defaultPath}>: ") { AllowSpaces = true, DefaultValue = defaultPath });
            if (pathRes.Status != PromptStatus.OK) return;
            PromptResult sheetRes = ed.GetString(new PromptStringOptions("\nSheet <Titleblock>: ") { AllowSpaces = true, DefaultValue = "Titleblock" });
            if (sheetRes.Status != PromptStatus.OK) return;

            var settings = TitleblockSettings.TryLoad(ExcelTableLookup.LoadWorkbook(pathRes.StringResult), sheetRes.StringResult, out string? error);
            ed.WriteMessage(settings == null
                ? $"\n{error}"
                : $"\nBlock {settings.BlockName} at ({settings.InsertionX}, {settings.InsertionY}), revision columns {settings.RevtagDrawingColumn} / {settings.RevtagRevtagColumn}, row height {settings.RowHeight}, at most {settings.MaxRows} rows");
        }

        /// <summary>Chooses a script and the drawings to run it on.</summary>
        [CommandMethod("SCRIPTDIALOG")]
        public void ScriptDialog()
        {
            if (!PluginExtension.BeginCommand("SCRIPTDIALOG", out Editor ed)) return;
            string folder = Path.GetDirectoryName(HostApplicationServices.WorkingDatabase.Filename);
            using (var form = new MultiScriptForm(folder, folder))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    ed.WriteMessage("\nCancelled.");
                    return;
                }
                ed.WriteMessage($"\nScript: {form.SelectedScriptFile}");
                for (int i = 0; i < form.SelectedDwgFiles.Count; i++)
                    ed.WriteMessage($"\n  {i + 1}. {form.SelectedDwgFiles[i]}");
                ed.WriteMessage($"\nSave after script: {form.SaveAfterScript}");
            }
        }

        /// <summary>The licence state of this session.</summary>
        [CommandMethod("LICENSEINFO")]
        public void LicenseInfo()
        {
            if (!PluginExtension.BeginCommand("LICENSEINFO", out Editor ed)) return;
            ed.WriteMessage($"\nLicensed now: {LicenseHelper.IsLicensedNow()}\nRunning on grace: {LicenseHelper.IsRunningOnGrace}");
            ed.WriteMessage($"\nStatus: {LicenseHelper.StatusMessage}\nDomain: {LicenseHelper.GetCurrentDomainName()}");
        }

        /// <summary>
        /// The latest version the licence server named, against the loaded plug-in's version. Like
        /// CHECKLICENSE it runs while unlicensed: it does not go through the command gate.
        /// </summary>
        [CommandMethod("VERSIONNOTICE")]
        public void VersionNotice()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;
            string loaded = typeof(PluginExtension).Assembly.GetName().Version.ToString();
            ed.WriteMessage($"\nLatest version: {LicenseHelper.LatestVersion ?? "(unknown)"}");
            ed.WriteMessage($"\nUpgrade available for {loaded}: {LicenseHelper.IsUpgradeAvailable(loaded, out string latest)}");
            ed.WriteMessage($"\nUpgrade dialog claimed: {LicenseHelper.TryClaimUpgradeDialog(latest)}");
            ed.WriteMessage($"\nDisplay version: {LicenseHelper.DisplayVersion(latest)}");
        }

        /// <summary>The ACC metadata of a file under the workspace path, or of the drawing on an empty answer.</summary>
        [CommandMethod("ACCMETA")]
        public void AccMetadata()
        {
            if (!PluginExtension.BeginCommand("ACCMETA", out Editor ed)) return;
            PromptResult pathRes = ed.GetString(new PromptStringOptions("\nFile path <current drawing>: ") { AllowSpaces = true });
            if (pathRes.Status != PromptStatus.OK) return;
            var m = pathRes.StringResult.Length == 0 ? ACCHelper.GetCurrentDocumentMetadata() : ACCHelper.GetFileMetadataByPath(pathRes.StringResult);
            if (m != null)
                ed.WriteMessage($"\n{m.DisplayName} | {m.FileSize} bytes | {m.LastModified?.ToUniversalTime():o} | {m.VersionId} | {m.FolderPath} | {m.HubId} | {m.ProjectId} | {m.CreatedBy}");
        }

        /// <summary>The ACC hub and project names and the raw hubs answer.</summary>
        [CommandMethod("ACCNAMES")]
        public void AccNames()
        {
            if (!PluginExtension.BeginCommand("ACCNAMES", out Editor ed)) return;
            ed.WriteMessage($"\nHubs: {string.Join(", ", ACCHelper.GetHubNames())}\nProjects: {string.Join(", ", ACCHelper.GetProjectNames())}\n{ACCHelper.GetRawHubsJson()}");
        }

        /// <summary>Forgets the cached ACC tokens, so that the next call signs in again.</summary>
        [CommandMethod("ACCCLEAR")]
        public void AccClear()
        {
            if (!PluginExtension.BeginCommand("ACCCLEAR", out Editor ed)) return;
            ACCHelper.ClearCachedToken();
        }
    }
}
