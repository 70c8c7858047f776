/*
 * Checks ExcelTableLookup and TitleblockSettings against the workbook copied beside the test
 * assembly and against one-row tables built in memory. LoadWorkbook turns a file into a DataSet of
 * sheets, and FindRowAsDictionary looks up a row by a key column. TryLoad reads a sheet into a
 * block name, insertion point, revision-tag columns and row layout. When it cannot, it returns
 * null with an error message.
 */
using System.Data;
using System.Globalization;
using OfficeDocProps.Shared;
using telvaRel.Common;
using Xunit;

public class WorkbookTests
{
    private static readonly string Workbook = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Documents.xlsx");

    /// <summary>
    /// Builds a DataSet holding one table named after the sheet, with a single row. Columns are
    /// typed object so any cell can hold a number or a string, which the failure and culture cases
    /// need.
    /// </summary>
    private static DataSet Sheet(string sheetName, string[] columns, params object[] row)
    {
        var table = new DataTable(sheetName);
        foreach (var column in columns) table.Columns.Add(column, typeof(object));
        table.Rows.Add(row);
        var dataSet = new DataSet();
        dataSet.Tables.Add(table);
        return dataSet;
    }

    [Fact]
    public void TitleblockSettingsLoadFromTheWorkbookSheet()
    {
        var settings = TitleblockSettings.TryLoad(ExcelTableLookup.LoadWorkbook(Workbook), "Titleblock", out var error);

        Assert.Null(error);
        Assert.Equal("TB-A1", settings!.BlockName);
        Assert.Equal(810, settings.InsertionX);
        Assert.Equal(10, settings.InsertionY);
        Assert.Equal("DRAWING", settings.RevtagDrawingColumn);
        Assert.Equal("REV", settings.RevtagRevtagColumn);
        Assert.Equal(4.5, settings.RowHeight);
        Assert.Equal(8, settings.MaxRows);
    }

    [Fact]
    public void TitleblockSettingsRefuseAMissingColumnOrANonNumericInsertionPoint()
    {
        // Four of the five required columns are present, so the error names the absent one.
        var missing = Sheet("TB", new[] { "blockname", "insertionX", "insertionY", "revtag_drawing" }, "TB", 1.0, 2.0, "D");
        Assert.Null(TitleblockSettings.TryLoad(missing, "TB", out var error));
        Assert.Equal("Sheet 'TB' is missing required column 'revtag_revtag'.", error);

        // All five required columns are present, but insertionX holds a word instead of a number.
        var text = Sheet("TB", new[] { "blockname", "insertionX", "insertionY", "revtag_drawing", "revtag_revtag" }, "TB", "left", 2.0, "D", "R");
        Assert.Null(TitleblockSettings.TryLoad(text, "TB", out error));
        Assert.Equal("Sheet 'TB': 'insertionX'/'insertionY' must be numeric.", error);

        // A sheet name with no matching table gives its own error.
        Assert.Null(TitleblockSettings.TryLoad(text, "Other", out error));
        Assert.Equal("Sheet 'Other' not found.", error);
    }

    [Fact]
    public void TitleblockSettingsReadTextNumbersWithAPointOrTheUsersDecimalComma()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // Under a comma-decimal culture, '12,5' and '810.5' must read as 12.5 and 810.5, so
        // parsing accepts either a point or the culture's separator. The culture is restored in
        // finally so other tests keep theirs.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The optional 'height' column feeds RowHeight.
            var text = Sheet("TB", new[] { "blockname", "insertionX", "insertionY", "revtag_drawing", "revtag_revtag", "height" }, "TB", "12,5", "810.5", "D", "R", "4,5");
            var settings = TitleblockSettings.TryLoad(text, "TB", out _);
            Assert.Equal(new[] { 12.5, 810.5, 4.5 }, new[] { settings!.InsertionX, settings.InsertionY, settings.RowHeight });
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void FindRowMatchesKeyColumnAndValueWithoutRegardToCase()
    {
        var dataSet = ExcelTableLookup.LoadWorkbook(Workbook);

        // The column name and the padded value differ from the sheet's in case and whitespace, yet
        // still match.
        var row = ExcelTableLookup.FindRowAsDictionary(dataSet, "Properties", "FILENAME", " SAMPLE ");
        Assert.Equal("Sample drawing", row!["title"]);
        Assert.Equal("P-1001", row["Project No"]);

        // A missing value, a missing column and a missing file each give null rather than
        // throwing.
        Assert.Null(ExcelTableLookup.FindRowAsDictionary(dataSet, "Properties", "Filename", "missing"));
        Assert.Null(ExcelTableLookup.FindRowAsDictionary(dataSet, "Properties", "NoSuchColumn", "sample"));
        Assert.Null(ExcelTableLookup.LoadWorkbook(Path.Combine(Path.GetTempPath(), "no-such-workbook.xlsx")));
    }
}
