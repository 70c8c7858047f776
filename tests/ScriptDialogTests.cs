/*
 * Tests the multi-script dialog with nested WhenShown actions. Each modal form the dialog opens,
 * whether a message box or a file dialog, is answered from its own loop before the button click
 * returns. Message texts are collected in order in _messages, and each test works in a temporary
 * folder that Dispose deletes. The first test checks the OK button's validation steps and the
 * selection it hands back; the second saves a selection and loads it back with other files.
 */
using System.Reflection;
using System.Windows.Forms;
using nortaRex;
using Xunit;
using static ListDialogTests;

/// <summary>
/// The script dialog on its message loop. Its message boxes and file dialogs are modal too: each is
/// answered from its own loop, and a message box's text is read from Mono's form by reflection.
/// </summary>
[Collection("Desktop")]
public class ScriptDialogTests : IDisposable
{
    private readonly List<string> _messages = new();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "scripts-" + Guid.NewGuid().ToString("N"));

    public ScriptDialogTests()
    {
        Directory.CreateDirectory(_folder);
        // Mono's file dialogs open in the folder they last used, kept in ~/.mono/mwf_config; one
        // that is gone leaves them on a Desktop folder that this machine may not have.
        typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig")!.GetMethod("SetValue")!
            .Invoke(null, new object[] { "FileDialog", "LastFolder", _folder });
    }

    public void Dispose() => Directory.Delete(_folder, true);

    private string FileIn(string name, string? text = null)
    {
        string path = Path.Combine(_folder, name);
        // Without text, the path is returned but no file is created; the tests use this for files
        // that must not exist.
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Clicks the button; the message box it shows is recorded and closed.</summary>
    private void Click(Form form, string button)
    {
        WhenShown(box =>
        {
            // msgbox_text is the private field holding the text of Mono's message box. Closing the
            // box lets the click return.
            _messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(box));
            box.Close();
        });
        // WhenShown is set up first, because PerformClick does not return until the message box
        // closes.
        Find<Button>(form, b => b.Text == button).PerformClick();
    }

    /// <summary>Clicks the button and picks the path in the file dialog it opens.</summary>
    private void ClickAndPick(Form form, string button, string path, string pick)
    {
        WhenShown(dialog =>
        {
            // The editable combo box of Mono's file dialog takes the full path, and clicking Save
            // or Open accepts it.
            Find<ComboBox>(dialog, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            Click(dialog, pick);
        });
        Find<Button>(form, b => b.Text == button).PerformClick();
    }

    [Fact]
    public void OkChecksTheScriptThenTheDrawingsInOrderAndHandsBackTheSelection()
    {
        // missing is only a path; the other files exist, empty.
        string script = FileIn("plot.scr", ""), first = FileIn("B-201.dwg", ""), missing = FileIn("A-100.dwg"), last = FileIn("C-300.dwg", "");
        bool pictureLoaded = false;
        using var form = new MultiScriptForm(_folder, _folder);
        WhenShown(f =>
        {
            pictureLoaded = Find<PictureBox>(f, _ => true).Image != null && f.Icon != null;
            var scriptBox = Find<TextBox>(f, _ => true);
            var list = Find<ListBox>(f, _ => true);
            // Each Click meets one OK rule in turn: no script, a script that does not exist, no
            // drawings, then a listed drawing that does not exist. The order of _messages follows
            // these clicks.
            Click(f, "OK");
            scriptBox.Text = FileIn("missing.scr");
            Click(f, "OK");
            scriptBox.Text = script;
            Click(f, "OK");
            // The check stops at the first missing drawing, so D-400.dwg, which is also missing,
            // adds no message.
            list.Items.AddRange(new object[] { first, missing, FileIn("D-400.dwg") });
            Click(f, "OK");
            list.Items.Clear();
            list.Items.AddRange(new object[] { last, first });
            // Both drawings exist now, so OK shows no message and closes the dialog with OK.
            Find<Button>(f, b => b.Text == "OK").PerformClick();
        });

        Assert.Equal(DialogResult.OK, form.ShowDialog());
        Assert.True(pictureLoaded);
        Assert.Equal(new[] { "Please select a script file.", "The selected script file does not exist.", "Please add at least one DWG file.", $"The file does not exist:\n{missing}" }, _messages);
        Assert.Equal(script, form.SelectedScriptFile);
        // The drawings come back in list order, not sorted.
        Assert.Equal(new[] { last, first }, form.SelectedDwgFiles);
        // The checkbox was never touched in this test, so its initial state is on.
        Assert.True(form.SaveAfterScript);
    }

    [Fact]
    public void SelectionIsSavedAndLoadedBack()
    {
        // older.txt has a CLOSE key and a lower-case save key; bad.txt has SAVE=yes, which does
        // not parse as a boolean.
        string saved = FileIn("saved.txt"), older = FileIn("older.txt", "SCRIPT=/jobs/old.scr\nDWG=/jobs/a.dwg\nCLOSE=true\nsave=false\n");
        string bad = FileIn("bad.txt", "SCRIPT=/jobs/bad.scr\nDWG=/jobs/a.dwg\nSAVE=yes\nDWG=/jobs/b.dwg\n");
        var states = new List<string>();
        using var form = new MultiScriptForm();
        WhenShown(f =>
        {
            var (scriptBox, list, save) = (Find<TextBox>(f, _ => true), Find<ListBox>(f, _ => true), Find<CheckBox>(f, _ => true));
            string State() => $"{scriptBox.Text} [{string.Join(", ", list.Items.Cast<string>())}] {save.Checked}";
            scriptBox.Text = "/jobs/plot.scr";
            list.Items.AddRange(new object[] { "/jobs/b.dwg", "/jobs/a.dwg" });
            save.Checked = false;
            // The saved file holds SCRIPT, one DWG line per list item in order, and SAVE, as the
            // assertion below shows.
            ClickAndPick(f, "Save Selection", saved, "Save");
            list.Items.Clear();
            // Each load replaces the list, and the state is recorded after each load.
            foreach (var file in new[] { saved, older, bad })
            {
                ClickAndPick(f, "Load Selection", file, "Open");
                states.Add(State());
            }
            f.Close();
        });
        form.ShowDialog();

        Assert.Equal("SCRIPT=/jobs/plot.scr\nDWG=/jobs/b.dwg\nDWG=/jobs/a.dwg\nSAVE=False\n", File.ReadAllText(saved));
        // Loading older.txt turns the checkbox back on despite save=false, so the lower-case key
        // is not read as SAVE. bad.txt fails at SAVE=yes, keeping what came before it: its script
        // and a.dwg, but not b.dwg.
        Assert.Equal(new[] { "/jobs/plot.scr [/jobs/b.dwg, /jobs/a.dwg] False", "/jobs/old.scr [/jobs/a.dwg] True", "/jobs/bad.scr [/jobs/a.dwg] True" }, states);
        Assert.Equal(new[] { "Selection saved successfully.", "Selection loaded successfully.", "Selection loaded successfully." }, _messages.Take(3));
        // The fourth message is the failure from loading bad.txt.
        Assert.StartsWith("Error loading selection: ", _messages[3]);
    }
}
