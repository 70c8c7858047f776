/*
 * Drives TextHelper's select, update and copy steps and two dialogs against the sample drawing.
 * Open makes that drawing the active document. HandleOf and Get find an entity by the type label
 * the sample lists, and Get reopens it for reading after a change. Answer feeds the editor's
 * prompts from a string and captures what was printed. Dialogs are answered by callbacks
 * registered with WhenShown before the dialog opens; each callback inspects the form and clicks
 * OK.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using HostExample;
using nortaRex;
using telvaRel.Common;
using Xunit;
using static ListDialogTests;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Button = System.Windows.Forms.Button;
using DialogResult = System.Windows.Forms.DialogResult;

/// <summary>
/// The sample drawing as the active document in this process; the editor's prompts read the lines
/// given to Answer. Tests that share the active document, the console or the dialogs run one at a time.
/// </summary>
[Collection("Desktop")]
public class TextTests
{
    /// <summary>
    /// Read on each use, so it follows whichever document the last Open made active.
    /// </summary>
    private static Autodesk.AutoCAD.EditorInput.Editor Ed => Application.DocumentManager.MdiActiveDocument.Editor;

    private static Database Open()
    {
        var db = SampleDrawing.Create(Path.Combine(Path.GetTempPath(), "sample.dwg"));
        Application.DocumentManager.MdiActiveDocument = new Document(db);
        return db;
    }

    /// <summary>
    /// First throws if the sample lists no entity with that label. Labels such as 'DBText in
    /// SITE-XREF' tell apart entities of the same class.
    /// </summary>
    private static string HandleOf(Database db, string type) => SampleDrawing.List(db).First(e => e.type == type).handle;

    private static T Get<T>(Database db, string type) where T : DBObject
    {
        // Handles are listed as hex strings, so they are parsed in base 16.
        db.TryGetObjectId(new Handle(Convert.ToInt64(HandleOf(db, type), 16)), out var id);
        using var tr = db.TransactionManager.StartTransaction();
        return (T)tr.GetObject(id, OpenMode.ForRead);
    }

    /// <summary>Runs act with the lines as the prompts' answers and returns what it printed.</summary>
    private static string Answer(string lines, Action act)
    {
        // The original reader and writer are saved so the finally block restores them even when
        // act throws. Without this, later tests would read from an exhausted reader and print into
        // this writer.
        var (input, output, printed) = (Console.In, Console.Out, new StringWriter());
        Console.SetIn(new StringReader(lines));
        Console.SetOut(printed);
        try { act(); }
        finally { Console.SetIn(input); Console.SetOut(output); }
        return printed.ToString();
    }

    [Fact]
    public void SelectedTextIsEditedInTheDialogAndWrittenBack()
    {
        var db = Open();
        TextHelper.TextInfo info = null;
        // The entity's handle is typed as the answer to the selection prompt.
        Answer(HandleOf(db, "AttributeReference"), () => info = TextHelper.SelectAndGetText(Ed));

        string shown = null;
        // The callback must be registered before ShowDialog, which blocks until OK is clicked.
        WhenShown(form =>
        {
            // Captures the first two controls' texts: the caption naming the type and tag, then
            // the current value.
            shown = string.Join("|", form.Controls.Cast<System.Windows.Forms.Control>().Take(2).Select(c => c.Text));
            Find<System.Windows.Forms.TextBox>(form, _ => true).Text = "D-101";
            Find<Button>(form, b => b.Text == "OK").PerformClick();
        });
        using var dialog = new TextEditForm(info.TextString, info.Type.ToString(), info.AttributeTag);
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.Equal("Editing AttributeReference - Tag: DRAWING_NO:|D-100", shown);

        // Write-back goes through the original TextInfo. The empty answer string gives any prompt
        // nothing to read.
        Assert.Contains("Text updated successfully.", Answer("", () => Assert.True(TextHelper.UpdateText(info, dialog.EditedText, Ed))));
        Assert.Equal("D-101", Get<AttributeReference>(db, "AttributeReference").TextString);
    }

    [Fact]
    public void TextInAnExternalReferenceOrAnUnsupportedEntityIsNotSelected()
    {
        var db = Open();
        TextHelper.TextInfo xref = null, line = null;

        // Both refusals print a message and leave the result null instead of returning a TextInfo.
        Assert.Contains("Cannot edit text in XREF. Text from external references is read-only.",
            Answer(HandleOf(db, "DBText in SITE-XREF"), () => xref = TextHelper.SelectAndGetText(Ed)));
        Assert.Contains("Selected entity is not a supported text type.",
            Answer(HandleOf(db, "Line"), () => line = TextHelper.SelectAndGetText(Ed)));
        Assert.Null(xref);
        Assert.Null(line);
    }

    [Fact]
    public void EachTextKindIsUpdatedButNotWithAnEmptyText()
    {
        var db = Open();
        var kinds = new[] { "DBText", "MText", "AttributeReference", "MLeader" };
        var infos = new List<TextHelper.TextInfo>();
        // The handles, joined with newlines, answer four prompts in turn, one for each
        // SelectAndGetText call.
        Answer(string.Join("\n", kinds.Select(k => HandleOf(db, k))), () =>
        {
            foreach (var _ in kinds) infos.Add(TextHelper.SelectAndGetText(Ed));
        });
        // Each entity's kind is reported under its class name, and the kinds are compared in
        // selection order.
        Assert.Equal(kinds, infos.Select(i => i.Type.ToString()));

        Answer("", () =>
        {
            // An empty replacement is refused with false. All four kinds then accept a non-empty
            // text.
            Assert.False(TextHelper.UpdateText(infos[0], "", Ed));
            Assert.All(infos, info => Assert.True(TextHelper.UpdateText(info, "New " + info.Type, Ed)));
        });
        Assert.Equal("New DBText", Get<DBText>(db, "DBText").TextString);
        Assert.Equal("New MText", Get<MText>(db, "MText").Contents);
        Assert.Equal("New AttributeReference", Get<AttributeReference>(db, "AttributeReference").TextString);
        // A multileader's text lives in its MText, so that is what is read back.
        Assert.Equal("New MLeader", Get<MLeader>(db, "MLeader").MText!.Contents);
    }

    [Fact]
    public void TextIsCopiedIntoTheSelectedTargetButAnEmptyTextIsNot()
    {
        var db = Open();

        // The target is taken from the prompt, and its contents are replaced with the given text.
        var output = Answer(HandleOf(db, "MText"), () => Assert.True(TextHelper.CopyTextToTarget("Bridge deck", Ed)));
        Assert.Contains("Copying text: \"Bridge deck\"", output);
        Assert.Contains("Text copied successfully.", output);
        Assert.Equal("Bridge deck", Get<MText>(db, "MText").Contents);

        Assert.Contains("No text to copy.", Answer("", () => Assert.False(TextHelper.CopyTextToTarget("", Ed))));
    }

    [Fact]
    public void LinetypePickerListsTheDrawingsLinetypesWithTheCurrentOneSelected()
    {
        Open();
        string[] listed = null;
        WhenShown(form =>
        {
            listed = Find<System.Windows.Forms.ListBox>(form, _ => true).Items.Cast<string>().ToArray();
            Find<Button>(form, b => b.Text == "OK").PerformClick();
        });

        // The argument is the linetype to preselect, and clicking OK returns it unchanged.
        Assert.Equal("DASHED", LinetypeLoader.PromptUserToSelectLinetype("DASHED"));
        // ByBlock, ByLayer and Continuous come first, followed by the drawing's own linetypes.
        Assert.Equal(new[] { "ByBlock", "ByLayer", "Continuous", "CENTER", "DASHED", "HIDDEN" }, listed);
    }
}
