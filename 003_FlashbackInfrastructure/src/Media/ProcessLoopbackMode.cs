namespace Flashback.Infrastructure.Media;

/// <summary>
/// Only one mode is defined.
/// </summary>
internal enum ProcessLoopbackMode {
    /// <summary>Captures audible output from the selected process and its descendants.</summary>
    IncludeTargetProcessTree
}
