// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): drawing properties,
// written only for what this suite calls.
using System.Collections;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // A fixed set of drawing properties; change them through DatabaseSummaryInfoBuilder.
    public class DatabaseSummaryInfo
    {
        internal DatabaseSummaryInfo(DatabaseSummaryInfoBuilder builder)
        {
            Title = builder.Title;
            Subject = builder.Subject;
            Author = builder.Author;
            Keywords = builder.Keywords;
            Comments = builder.Comments;
            HyperlinkBase = builder.HyperlinkBase;
            CustomPropertyTable = new ReadOnlyDictionary<string, string>(
                builder.CustomPropertyTable.Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value!));
        }

        /// <summary>
        /// Holds no LastSavedBy or RevisionNumber here, unlike AutoCAD's summary info, whose
        /// builder also carries both.
        /// </summary>
        public string Title { get; }
        public string Subject { get; }
        public string Author { get; }
        public string Keywords { get; }
        public string Comments { get; }
        public string HyperlinkBase { get; }
        public IDictionary<string, string> CustomPropertyTable { get; }
    }

    public class DatabaseSummaryInfoBuilder
    {
        public DatabaseSummaryInfoBuilder() { }

        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            Title = info.Title;
            Subject = info.Subject;
            Author = info.Author;
            Keywords = info.Keywords;
            Comments = info.Comments;
            HyperlinkBase = info.HyperlinkBase;
            foreach (var property in info.CustomPropertyTable)
                CustomPropertyTable.Add(property.Key, property.Value);
        }

        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Author { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string Comments { get; set; } = "";
        public string HyperlinkBase { get; set; } = "";
        // Not generic: a table of string keys and values.
        public IDictionary CustomPropertyTable { get; } = new Hashtable();

        public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new DatabaseSummaryInfo(this);
    }
}
