using System;
using System.IO;

namespace Garvoto.Commons.Components
{
    /// <summary>Shared log: one timestamped line per entry, to the writer given to Init (standard output until then).</summary>
    public static class BaseLogger
    {
        private static TextWriter _writer = Console.Out;

        public static void Init(TextWriter writer)
        {
            _writer = TextWriter.Synchronized(writer);
        }

        public static void Log(string message) => Write(message);

        public static void Log(string message, string info) => Write($"{message} [{info}]");

        public static void Log(Exception ex, string info) => Write($"{info}: {ex}");

        public static void Log(Exception ex) => Write(ex.ToString());

        private static void Write(string line) => _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");
    }
}
