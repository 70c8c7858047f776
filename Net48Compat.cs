// Members that net48 lacks and the suite's code, written in current C#, calls. Shared by
// every project through Directory.Build.props; PolySharp supplies Index, Range and IsExternalInit.
using System.Net.Sockets;

namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        // Array slices such as parts[1..].
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}

namespace System
{
    internal static class Net48Compat
    {
        public static string[] Split(this string s, char separator, int count) =>
            s.Split(new[] { separator }, count);

        public static string[] Split(this string s, char separator, StringSplitOptions options) =>
            s.Split(new[] { separator }, options);

        public static bool Contains(this string s, string value, StringComparison comparison) =>
            s.IndexOf(value, comparison) >= 0;

        public static async System.Threading.Tasks.ValueTask<TcpClient> AcceptTcpClientAsync(
            this TcpListener listener, System.Threading.CancellationToken token)
        {
            using (token.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (token.IsCancellationRequested) { throw new OperationCanceledException(token); }
            }
        }

        extension(IO.File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && IO.File.Exists(destination)) IO.File.Delete(destination);
                IO.File.Move(source, destination);
            }
        }

#if WINFORMS
        // net48's TextBox shows no placeholder; the text is kept so that it can be read back.
        private static readonly Runtime.CompilerServices.ConditionalWeakTable<Windows.Forms.TextBox, string> Placeholders = new();

        extension(Windows.Forms.TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set { Placeholders.Remove(box); Placeholders.Add(box, value); }
            }
        }
#endif
    }
}
