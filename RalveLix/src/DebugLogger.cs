using System.Diagnostics;

namespace RalveLix;

/// <summary>
/// Debug-build trace messages, written to the attached debugger's output.
/// </summary>
internal static class DebugLogger
{
    internal static void Log(string mensagem)
    {
        Debug.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {mensagem}");
    }
}
