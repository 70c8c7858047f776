/*
 * Looks up a document's properties in a Documents.xlsx workbook stored in the same folder as the
 * document. The row is read from the Properties sheet, where the Filename column equals the
 * document's name without extension. The path is resolved first, so a OneDrive URL is read from
 * its local synced folder. Any step that fails returns null.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace OfficeDocProps.Shared
{
    public class PropertiesFileReader
    {
        private const string PropertiesFileName = "Documents.xlsx";
        private const string SheetName = "Properties";

        public Dictionary<string, string> GetProperties(string documentPath)
        {
            if (string.IsNullOrEmpty(documentPath))
            {
                return null;
            }

            string localPath = OneDrivePathResolver.ResolveToLocalPath(documentPath);
            if (localPath == null)
            {
                return null;
            }

            // For example, "C:\Sync\Docs\Report.docx" gives the key "Report" and the workbook
            // "C:\Sync\Docs\Documents.xlsx".
            string filenameWithoutExtension = Path.GetFileNameWithoutExtension(localPath);
            string folderPath = Path.GetDirectoryName(localPath);

            DataSet result = ExcelTableLookup.LoadWorkbook(Path.Combine(folderPath, PropertiesFileName));
            if (result == null)
            {
                return null;
            }

            // The returned dictionary is keyed by the sheet's header names, ignoring case.
            var row = ExcelTableLookup.FindRowAsDictionary(result, SheetName, "Filename", filenameWithoutExtension);
            if (row == null)
            {
                return null;
            }

            return row;
        }

    }

}
