/*
 * Creates the sample drawing, maps each entity type it lists to a handle, and feeds all CALCVALUE
 * cases into one host run. Each case gives a handle, a formula and the row answers, and a blank
 * line ends the row. The output is split at each command prompt, and the last line of every
 * section holding "Formula: " is taken as that case's result. The tests cover object tokens per
 * entity type, unsupported tokens and row columns.
 */
using Xunit;

/// <summary>
/// The rules of the per-row calculation, through the CALCVALUE command on the sample drawing.
/// </summary>
public class CalculationTests
{
    /// <summary>
    /// Runs CALCVALUE once a case in one host, each case an entity type (its first entity of that
    /// type in the sample drawing, "2" after the type for the second), a formula and the row's
    /// Name=Value answers; returns the result or the message that each printed.
    /// </summary>
    private static string[] Calc(params (string type, string formula, string[] row)[] cases)
    {
        var handles = new Dictionary<string, string>();
        // Listing order decides which entity counts as first. A second entity of a type is keyed
        // type + "2", and any later one replaces it under that key.
        foreach (var (handle, type) in HostExample.SampleDrawing.List(HostExample.SampleDrawing.Create("sample.dwg")))
            handles[handles.ContainsKey(type) ? type + "2" : type] = handle;

        // Per case: the command, the handle, the formula, each Name=Value answer, then an empty
        // line that ends the row input.
        var lines = cases.SelectMany(c => new[] { "CALCVALUE", handles[c.type], c.formula }.Concat(c.row).Append(""));
        var output = new HostRun().Run(lines.ToArray());
        // Sections without "Formula: " are dropped. "Result: " is stripped so that values and
        // error messages compare alike.
        return output.Split(new[] { "\nCommand: " }, StringSplitOptions.None)
            .Where(s => s.Contains("Formula: "))
            .Select(s => s.Trim().Split('\n').Last().Trim().Replace("Result: ", ""))
            .ToArray();
    }

    [Fact]
    public void ObjectTokensReadEachEntityType()
    {
        string[] none = Array.Empty<string>();
        // The Region case writes the token as " AREA ", with spaces and capitals, and it still
        // resolves.
        var results = Calc(
            ("Solid3d", "[object:volume] * 10000", none),
            ("Hatch", "[object:area] + [object:perimeter]", none),
            ("Region", "[object: AREA ] + [object:perimeter]", none),
            ("Face", "[object:area]", none),
            ("Face2", "[object:area]", none),
            ("SubDMesh", "[object:area]", none),
            ("TinSurface", "[object:area] + [object:area3d]", none),
            ("Line", "[object:length]", none),
            ("Polyline", "[object:length]", none),
            ("Polyline3d", "[object:length]", none),
            ("Arc", "[object:length]", none),
            ("Solid3d", "[object:layer]", none),
            ("Solid3d", "[object:handle]", none));

        Assert.Equal("78540.00", results[0]);
        Assert.Equal("23.35", results[1]);
        Assert.Equal("27.50", results[2]);
        Assert.Equal(new[] { "4.00", "3.00", "6.00" }, results.Skip(3).Take(3));
        Assert.Equal("2012.50", results[6]);
        Assert.Equal(new[] { "5.00", "7.00", "3.00", "3.14" }, results.Skip(7).Take(4));
        // Text-valued tokens such as layer and handle resolve to their text, and the arithmetic
        // then fails, showing the resolved text.
        Assert.StartsWith("arithmetic error in '[object:layer]' (resolved: 'C-PIPE')", results[11]);
        Assert.StartsWith("arithmetic error in '[object:handle]' (resolved: 'A')", results[12]);
    }

    [Fact]
    public void GridSurfacesAndUnknownTokensGiveErrors()
    {
        string[] none = Array.Empty<string>();
        var results = Calc(
            ("GridSurface", "[object:area]", none),
            ("GridSurface", "[object:area3d]", none),
            ("Line", "[object:colour] + 1", none));

        // Grid surfaces refuse both area tokens with a message of their own instead of an
        // arithmetic error.
        Assert.Equal("[object:area] is not supported for Grid surfaces.", results[0]);
        Assert.Equal("[object:area3d] is not supported for Grid surfaces.", results[1]);
        // An unknown token is left unresolved, so the error shows the formula unchanged.
        Assert.StartsWith("arithmetic error in '[object:colour] + 1' (resolved: '[object:colour] + 1')", results[2]);
    }

    [Fact]
    public void RowColumnsMatchWithoutCaseAndMayHoldObjectTokens()
    {
        // Quoted column names in the formula match the Name=Value answers regardless of case.
        var results = Calc(
            ("Line", "\"Width\" * \"HEIGHT\" + [object:length]", new[] { "width=2", "Height=3" }),
            ("Solid3d", "\"Vol\" * 2", new[] { "Vol=[object:volume]" }),
            ("Line", "\"Vol\" * 2", new[] { "Vol=[object:volume]" }),
            ("Line", "\"A\" + \"B\"", new[] { "A=" }));

        // 2 * 3 + 5 = 11, where 5 is the line's length, as in the Line case above.
        Assert.Equal("11.00", results[0]);
        // A row value may itself be an object token. The solid's volume is 7.854 (78540 / 10000
        // above), and doubling it gives 15.71.
        Assert.Equal("15.71", results[1]);
        // A line has no volume, so the message names both the token and the column it came from.
        Assert.Equal("could not resolve '[object:volume]' for column 'Vol'", results[2]);
        // B was never answered, so B is reported missing.
        Assert.Equal("column 'B' not found in row data", results[3]);
    }
}
