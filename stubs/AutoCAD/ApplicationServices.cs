// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices), written only for what
// this suite calls.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name => Database.Filename;
    }

    public class DocumentCollection
    {
        private Document? _active;

        internal DocumentCollection() { }

        // Making a document active also makes its database the working database.
        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                _active = value;
                HostApplicationServices.WorkingDatabase = value?.Database;
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        // The stand-in has no dialogs: the alert text goes to standard output.
        public static void ShowAlertDialog(string message) => Console.Out.WriteLine(message);
    }
}
