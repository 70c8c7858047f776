// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime), written only for what this suite calls.
namespace Autodesk.AutoCAD.Runtime
{
    // The host calls Initialize when it loads the plug-in and Terminate when it unloads it.
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    // Marks a method as a command typed at the host's command line under GlobalName.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) => GlobalName = globalName;

        public string GlobalName { get; }
    }
}
