using System.Diagnostics;

namespace Flashback.App.ViewModels;

/// <summary>
/// Notes from code that holds no AppLog, written to the trace listeners with the area they come from.
/// </summary>
public static class RuntimeLog
{
    /// <summary>
    /// The area of the objects the start puts together: the window's view model and its services.
    /// </summary>
    public const string Composition = "Composition";

    public static void Warning(string area, string message) =>
        Trace.TraceWarning($"[{area}] {message}");
}
