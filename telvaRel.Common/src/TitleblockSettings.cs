/*
 * Reads title block placement and revision-tag layout from the first row of a named table in a
 * DataSet. TryLoad either returns a built settings object with error set to null, or returns null
 * with error describing the first problem found. Checks run in this order: sheet, rows, required
 * columns, block name, revision-tag columns, insertion point.
 */
using System;
using System.Data;
using System.Globalization;

namespace telvaRel.Common
{
    public sealed class TitleblockSettings
    {
        public string BlockName { get; init; } = "";
        public double InsertionX { get; init; }
        public double InsertionY { get; init; }
        public string RevtagDrawingColumn { get; init; } = "";
        public string RevtagRevtagColumn { get; init; } = "";
        public double RowHeight { get; init; }
        public int MaxRows { get; init; }

        public static TitleblockSettings? TryLoad(DataSet dataSet, string sheetName, out string? error)
        {
            error = null;
            if (dataSet == null || !dataSet.Tables.Contains(sheetName))
            {
                error = $"Sheet '{sheetName}' not found.";
                return null;
            }

            DataTable table = dataSet.Tables[sheetName]!;
            if (table.Rows.Count == 0)
            {
                error = $"Sheet '{sheetName}' is empty.";
                return null;
            }

            foreach (string requiredColumn in new[] { "blockname", "insertionX", "insertionY", "revtag_drawing", "revtag_revtag" })
            {
                if (!table.Columns.Contains(requiredColumn))
                {
                    error = $"Sheet '{sheetName}' is missing required column '{requiredColumn}'.";
                    return null;
                }
            }

            // Only the first row is read, and any further rows are ignored.
            DataRow row = table.Rows[0];
            // A DBNull cell becomes an empty string through ToString, so a blank blockname is
            // caught by the empty check below.
            string blockName = row["blockname"]?.ToString()?.Trim() ?? "";
            if (string.IsNullOrEmpty(blockName))
            {
                error = $"Sheet '{sheetName}': 'blockname' is empty.";
                return null;
            }

            string revtagDrawing = row["revtag_drawing"]?.ToString()?.Trim() ?? "";
            string revtagRevtag = row["revtag_revtag"]?.ToString()?.Trim() ?? "";
            if (string.IsNullOrEmpty(revtagDrawing) || string.IsNullOrEmpty(revtagRevtag))
            {
                error = $"Sheet '{sheetName}': 'revtag_drawing' or 'revtag_revtag' is empty.";
                return null;
            }

            if (!TryGetDouble(row, "insertionX", out double insX) || !TryGetDouble(row, "insertionY", out double insY))
            {
                error = $"Sheet '{sheetName}': 'insertionX'/'insertionY' must be numeric.";
                return null;
            }

            // height and max_rows are optional. When they are missing, blank or not numeric,
            // RowHeight and MaxRows stay 0 and no error is raised.
            TryGetDouble(row, "height", out double rowHeight);
            TryGetInt(row, "max_rows", out int maxRows);

            return new TitleblockSettings
            {
                BlockName = blockName,
                InsertionX = insX,
                InsertionY = insY,
                RevtagDrawingColumn = revtagDrawing,
                RevtagRevtagColumn = revtagRevtag,
                RowHeight = rowHeight,
                MaxRows = maxRows
            };
        }

        /// <summary>
        /// Returns false with value 0 for a missing column or a null cell. A cell already typed as
        /// double is used as is, and anything else is parsed from its text.
        /// </summary>
        private static bool TryGetDouble(DataRow row, string column, out double value)
        {
            value = 0;
            if (!row.Table.Columns.Contains(column) || row.IsNull(column))
                return false;
            object cell = row[column];
            if (cell is double d)
            {
                value = d;
                return true;
            }
            // Invariant parsing is tried first so that "2.5" works in any culture. The
            // current-culture fallback lets "2,5" read as 2.5 where the comma is the decimal
            // separator. A failed parse leaves value at 0.
            return double.TryParse(cell.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
                   double.TryParse(cell.ToString(), NumberStyles.Any, CultureInfo.CurrentCulture, out value);
        }

        private static bool TryGetInt(DataRow row, string column, out int value)
        {
            value = 0;
            if (!TryGetDouble(row, column, out double d))
                return false;
            // Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes 4.
            value = (int)Math.Round(d);
            return true;
        }
    }
}
