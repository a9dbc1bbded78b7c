namespace Flashback.App.ViewModels;

/// <summary>One reason on the server's enforceable closed list.</summary>
/// <param name="Wire">The stable value the server accepts ("child_safety", ...).</param>
/// <param name="DisplayName">The reason's name, ready for a menu item.</param>
public sealed record CloudReportReason(string Wire, string DisplayName);

/// <summary>
/// The server's closed report-reason list: every reason a report payload
/// may carry, named for people instead of wire tokens.
/// </summary>
public static class CloudReportReasons
{
    /// <summary>All valid reasons, in the order a menu shows them.</summary>
    public static IReadOnlyList<CloudReportReason> All { get; } =
    [
        new("child_safety", "Child safety"),
        new("sexual", "Sexual content"),
        new("violence", "Violence"),
        new("self_harm", "Self-harm"),
        new("harassment", "Harassment"),
        new("hate", "Hate"),
        new("impersonation", "Impersonation"),
        new("spam", "Spam"),
        new("privacy", "Privacy"),
        new("copyright", "Copyright"),
        new("other", "Other"),
    ];

    /// <summary>Whether a wire token lies on the server's list.</summary>
    public static bool IsKnown(string wire) =>
        All.Any(reason => string.Equals(reason.Wire, wire, StringComparison.Ordinal));
}
