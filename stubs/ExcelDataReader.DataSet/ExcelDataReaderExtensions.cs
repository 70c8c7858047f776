// Replacement for the ExcelDataReader.DataSet package, which is not served here: AsDataSet reads
// every sheet of the served ExcelDataReader's reader into a DataSet, one DataTable a sheet, named
// after the sheet. Only what the suite calls: ConfigureDataTable and UseHeaderRow.
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
        {
            var dataSet = new DataSet();
            do
            {
                bool useHeaderRow = configuration?.ConfigureDataTable?.Invoke(reader)?.UseHeaderRow ?? false;
                var table = new DataTable(reader.Name);
                while (reader.Read())
                {
                    if (table.Columns.Count == 0)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = useHeaderRow ? Convert.ToString(reader.GetValue(i))?.Trim() ?? "" : "";
                            if (name.Length == 0 || table.Columns.Contains(name)) name = "Column" + i;
                            table.Columns.Add(name, typeof(object));
                        }
                        if (useHeaderRow) continue;
                    }
                    var values = new object[table.Columns.Count];
                    for (int i = 0; i < values.Length; i++)
                        values[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(values);
                }
                dataSet.Tables.Add(table);
            } while (reader.NextResult());
            return dataSet;
        }
    }
}
