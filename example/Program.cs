/*
 * Host example: does AutoCAD's part for the plug-in and no more. It opens a drawing (the sample
 * drawing built in code, named by the path or OneDrive URL given on the command line), loads the plug-in
 * assemblies named on the command line as NETLOAD does (each IExtensionApplication is created and
 * initialised), then reads typed commands from standard input and runs the matching
 * [CommandMethod], the following lines answering its prompts, until end of input or QUIT. At the
 * end every plug-in is terminated.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace HostExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Continuations of the plug-ins' async work come back to this thread, as to AutoCAD's.
            var context = new HostSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);

            string drawingPath = args.FirstOrDefault(a => !a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                                 ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sample.dwg");
            var db = SampleDrawing.Create(drawingPath.Contains("://") ? drawingPath : Path.GetFullPath(drawingPath));
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            Console.WriteLine($"Drawing {db.Filename}");
            foreach (var (handle, type) in SampleDrawing.List(db))
                Console.WriteLine($"  {handle,-4} {type}");

            var assemblies = new List<Assembly> { typeof(Program).Assembly };
            var applications = new List<IExtensionApplication>();
            foreach (var path in args.Where(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            {
                var assembly = Assembly.LoadFrom(Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
                assemblies.Add(assembly);
                foreach (var type in assembly.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var application = (IExtensionApplication)Activator.CreateInstance(type);
                    application.Initialize();
                    applications.Add(application);
                    context.RunUntilIdle();
                }
            }

            var commands = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<CommandMethodAttribute>()))
                .Where(c => c.attribute != null)
                .ToDictionary(c => c.attribute!.GlobalName, c => c.method, StringComparer.OrdinalIgnoreCase);

            while (true)
            {
                Console.Write("\nCommand: ");
                string? line = Console.ReadLine();
                if (line == null || line.Trim().Equals("QUIT", StringComparison.OrdinalIgnoreCase)) break;
                if (line.Trim().Length == 0) continue;
                if (!commands.TryGetValue(line.Trim(), out var method))
                {
                    Console.WriteLine($"Unknown command \"{line.Trim()}\".");
                    continue;
                }
                try
                {
                    method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType!), null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine($"\n{ex.InnerException!.GetType().Name}: {ex.InnerException.Message}");
                }
                context.RunUntilIdle();
            }

            foreach (var application in applications)
                application.Terminate();
            context.RunUntilIdle();
            Console.WriteLine();
            return 0;
        }
    }

    /// <summary>
    /// A single-threaded context like the one AutoCAD's main thread has: posted continuations run
    /// on the host's thread while it waits between commands.
    /// </summary>
    internal sealed class HostSynchronizationContext : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback callback, object? state)> _queue = new();
        private int _operations;

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public override void OperationStarted() => Interlocked.Increment(ref _operations);

        public override void OperationCompleted()
        {
            if (Interlocked.Decrement(ref _operations) == 0) Post(_ => { }, null);
        }

        /// <summary>Runs posted work until every async void operation that was started has ended.</summary>
        public void RunUntilIdle()
        {
            while (Volatile.Read(ref _operations) > 0 || _queue.Count > 0)
            {
                var (callback, state) = _queue.Take();
                callback(state);
            }
        }
    }
}
