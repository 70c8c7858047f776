/*
 * Loads an Excel workbook into a DataSet, using each sheet's first row as its column names. It
 * then finds one row by a key column and returns that row as a dictionary of column name to text.
 * The DataSet from LoadWorkbook is what gets passed to FindRowAsDictionary. Both methods return
 * null for a missing file, sheet, key column or matching row.
 */
using ExcelDataReader;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace OfficeDocProps.Shared
{
    public static class ExcelTableLookup
    {
        public static DataSet LoadWorkbook(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            // FileShare.ReadWrite lets the workbook be read even while another process has it open
            // for writing.
            using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                // UseHeaderRow turns each sheet's first row into column names, so key columns and
                // dictionary keys are those header texts; the DataSet is fully built before the
                // stream is disposed.
                return reader.AsDataSet(new ExcelDataSetConfiguration
                {
                    ConfigureDataTable = _ => new ExcelDataTableConfiguration
                    {
                        UseHeaderRow = true
                    }
                });
            }
        }

        /// <summary>
        /// Returns a dictionary of all column values for the first row where
        /// <paramref name="keyColumn"/> equals <paramref name="keyValue"/>,
        /// or null when no row matches.
        /// </summary>
        public static Dictionary<string, string> FindRowAsDictionary(DataSet dataSet, string tableName, string keyColumn, string keyValue)
        {
            if (dataSet == null || !dataSet.Tables.Contains(tableName))
            {
                return null;
            }

            var table = dataSet.Tables[tableName];
            // The header lookup ignores case, so a keyColumn of "filename" finds a header
            // "Filename", and the header's own spelling is used from here on.
            var actualKeyCol = table.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => string.Equals(c.ColumnName, keyColumn, StringComparison.OrdinalIgnoreCase))
                ?.ColumnName;

            if (actualKeyCol == null)
            {
                return null;
            }

            // Both the cell text and keyValue are trimmed and compared ignoring case, so a cell "
            // Report1 " matches "report1"; if several rows match, the first one wins.
            var matchingRow = table.AsEnumerable().FirstOrDefault(r =>
                string.Equals(r[actualKeyCol]?.ToString().Trim(), keyValue?.Trim(), StringComparison.OrdinalIgnoreCase));

            if (matchingRow == null)
            {
                return null;
            }

            // Keys ignore case for callers, and null cell values become empty strings.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataColumn col in table.Columns)
            {
                result[col.ColumnName] = matchingRow[col]?.ToString()?.Trim() ?? string.Empty;
            }
            return result;
        }
    }
}
