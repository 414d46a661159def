using System;

namespace PeltaRix.Backend
{
    /// <summary>
    /// Writes the library's log messages, each with its time and level, to standard error
    /// </summary>
    internal class Logger
    {
        /// <summary>
        /// One shared instance for the whole library.
        /// </summary>
        internal static Logger Instance { get; } = new Logger();

        internal void LogMessage(TracingLevel level, string message)
        {
            // Local time to the millisecond. Console.Error is synchronized, so concurrent messages
            // don't interleave within a line.
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        }
    }
}
