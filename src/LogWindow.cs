using System.Diagnostics;

namespace Smtp4DevLite;

/// <summary>
/// The program's diagnostic log: session errors and server diagnostics go to the trace listeners.
/// </summary>
internal static class LogWindow
{
    public static void Write(string message) => Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
}
