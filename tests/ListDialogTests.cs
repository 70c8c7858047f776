/*
 * Drives the list dialog through FormsHelper. A Windows Forms timer, which keeps ticking inside
 * the dialog's modal loop, finds the form and clicks or types into it while the test thread waits
 * in ShowDialog.
 */
using System.Windows.Forms;
using telvaRel.Common;
using Xunit;

[Collection("Desktop")]
public class ListDialogTests
{
    /// <summary>Runs on the dialog's own message loop: finds the open form and hands it to act.</summary>
    internal static void WhenShown(Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // The last open modal form is taken, so a message box shown over a dialog is found
            // instead of the dialog.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
            if (form == null) return;
            // The timer is stopped before act runs, so an action that opens another modal form
            // does not trigger this tick again.
            timer.Stop();
            act(form);
        };
        timer.Start();
    }

    internal static T Find<T>(Control parent, Func<T, bool> match) where T : Control =>
        parent.Controls.OfType<T>().First(match);

    [Fact]
    public void PreSelectedItemIsReturnedOnOkAndNullOnCancel()
    {
        var items = new List<string> { "ByLayer", "Continuous", "DASHED" };

        // The action is queued before the call, because GetSelectedItemFromList blocks until the
        // dialog closes.
        WhenShown(form => Find<Button>(form, b => b.Text == "OK").PerformClick());
        Assert.Equal("Continuous", FormsHelper.GetSelectedItemFromList(items, "Select a Linetype", "Continuous"));

        WhenShown(form => Find<Button>(form, b => b.Text == "Cancel").PerformClick());
        Assert.Null(FormsHelper.GetSelectedItemFromList(items, "Select a Linetype", "Continuous"));
    }

    [Fact]
    public void FilterNarrowsTheListWithoutRegardToCase()
    {
        var items = new List<string> { "ByLayer", "Continuous", "DASHED", "dashdot" };

        string[] shown = null;
        WhenShown(form =>
        {
            Find<TextBox>(form, _ => true).Text = "dash";
            var list = Find<ListBox>(form, _ => true);
            shown = list.Items.Cast<string>().ToArray();
            list.SelectedIndex = 1;
            Find<Button>(form, b => b.Text == "OK").PerformClick();
        });
        Assert.Equal("dashdot", FormsHelper.GetSelectedItemFromList(items, "Select a Linetype", null));
        // Filtering on "dash" keeps DASHED and dashdot in list order, so index 1 picks dashdot.
        Assert.Equal(new[] { "DASHED", "dashdot" }, shown);
    }
}
