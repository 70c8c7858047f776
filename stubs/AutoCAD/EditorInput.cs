// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput), written only for what this suite
// calls. Messages go to standard output; each prompt writes its message there and reads one line of
// standard input as the answer.
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Members take the default values 0 to 5 here, and Modeless is missing; AutoCAD gives each
    /// member a fixed, non-sequential code.
    /// </summary>
    public enum PromptStatus { OK, Cancel, None, Error, Keyword, Other }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) => Message = message;

        public string Message { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId) : base(status, "") => ObjectId = objectId;

        public ObjectId ObjectId { get; }
    }

    public class PromptNestedEntityResult : PromptEntityResult
    {
        /// <summary>
        /// The result here carries only the top-level entity picked; AutoCAD's nested result also
        /// gives the block transform and the containing references through Transform and
        /// GetContainers.
        /// </summary>
        internal PromptNestedEntityResult(PromptStatus status, ObjectId objectId) : base(status, objectId) { }
    }

    public class Editor
    {
        private readonly Document _document;

        internal Editor(Document document) => _document = document;

        public void WriteMessage(string message) => Console.Out.Write(message);
        public void WriteMessage(string format, params object[] args) => Console.Out.Write(string.Format(format, args));

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            PromptStatus status = SelectEntity(options.Message, options.AllowNone, out ObjectId id);
            return new PromptEntityResult(status, id);
        }

        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            PromptStatus status = SelectEntity(options.Message, options.AllowNone, out ObjectId id);
            return new PromptNestedEntityResult(status, id);
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        // Without AllowSpaces a space ends the answer, as it does at the command line.
        public PromptResult GetString(PromptStringOptions options)
        {
            string? line = Prompt(options.Message);
            if (line == null)
                return new PromptResult(PromptStatus.Cancel, "");
            if (!options.AllowSpaces && line.IndexOf(' ') is int space and >= 0)
                line = line.Substring(0, space);
            // An empty answer gives DefaultValue here whenever one is set, whereas AutoCAD uses
            // the default only when UseDefaultValue is true, an option this stub lacks.
            return new PromptResult(PromptStatus.OK, line.Length == 0 ? options.DefaultValue ?? "" : line);
        }

        // The answer is an entity handle in hexadecimal, looked up in the document's database.
        private PromptStatus SelectEntity(string message, bool allowNone, out ObjectId id)
        {
            id = ObjectId.Null;
            string? line = Prompt(message)?.Trim();
            if (line == null)
                return PromptStatus.Cancel;
            if (line.Length == 0)
                return allowNone ? PromptStatus.None : PromptStatus.Cancel;
            if (long.TryParse(line, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long value)
                && _document.Database.TryGetObjectId(new Handle(value), out id)
                && id.Target is Entity)
                return PromptStatus.OK;
            id = ObjectId.Null;
            WriteMessage("\n*Invalid selection*");
            return PromptStatus.Error;
        }

        private static string? Prompt(string message)
        {
            Console.Out.Write(message);
            return Console.In.ReadLine();
        }
    }
}
