/*
 * Copies a dictionary of name/value pairs into the drawing properties of the active document's
 * database. The keys Title, Subject, Author, Keywords, Comments and Hyperlink Base go to the
 * matching built-in fields, and every other key goes to the custom property table. The current
 * summary info is loaded into a builder, edited, and written back in one assignment.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Collections.Generic;

namespace telvaRel.Common
{
    public class SummaryInfoWriter
    {
        public void WriteDwgProperties(Dictionary<string, string> properties)
        {
            Database db = Application.DocumentManager.MdiActiveDocument.Database;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The builder starts from the existing summary info, so built-in fields and custom
                // entries whose keys are not supplied keep their current values.
                DatabaseSummaryInfoBuilder sib = new DatabaseSummaryInfoBuilder(db.SummaryInfo);

                // Set standard properties
                if (properties.ContainsKey("Title")) sib.Title = properties["Title"];
                if (properties.ContainsKey("Subject")) sib.Subject = properties["Subject"];
                if (properties.ContainsKey("Author")) sib.Author = properties["Author"];
                if (properties.ContainsKey("Keywords")) sib.Keywords = properties["Keywords"];
                if (properties.ContainsKey("Comments")) sib.Comments = properties["Comments"];
                if (properties.ContainsKey("Hyperlink Base")) sib.HyperlinkBase = properties["Hyperlink Base"];

                // Get the custom property table
                System.Collections.IDictionary customPropertyTable = sib.CustomPropertyTable;

                // Add custom properties
                foreach (var prop in properties)
                {
                    // The comparison is exact and case-sensitive, so a key such as "title" is
                    // stored as a custom property and does not set the built-in Title.
                    if (!IsStandardProperty(prop.Key))
                    {
                        if (customPropertyTable.Contains(prop.Key))
                            customPropertyTable[prop.Key] = prop.Value;
                        else
                            customPropertyTable.Add(prop.Key, prop.Value);
                    }
                }

                db.SummaryInfo = sib.ToDatabaseSummaryInfo();

                tr.Commit();
            }
        }

        private bool IsStandardProperty(string key)
        {
            return key == "Title" || key == "Subject" || key == "Author" ||
                   key == "Keywords" || key == "Comments" || key == "Hyperlink Base";
        }
    }
} 
