namespace Flashback.App.ViewModels;

/// <summary>
/// Wording for the moderation notices the account carries: what was done, and the reason on the
/// server's report list it was done for.
/// </summary>
public static class CloudModerationNotices
{
    /// <summary>What happened, for the notice banner. An action this build doesn't know still gets a sentence.</summary>
    public static string Describe(string? action) => action switch
    {
        "clip_removed" => "One of your clips was removed from Flashback Cloud after a review.",
        "clip_restricted" => "One of your clips is under review and can't be shared for now.",
        "profile_reset" => "Parts of your profile were reset after a review. You can set them again.",
        "warning" => "Flashback reviewed a report about your account. Please check the Rules before sharing again.",
        _ => "Flashback reviewed something on your account.",
    };

    /// <summary>The reason's name, or null for a category that isn't on the report list.</summary>
    public static string? DescribeReason(string? category) =>
        CloudReportReasons.All.FirstOrDefault(reason => string.Equals(reason.Wire, category, StringComparison.Ordinal))
            ?.DisplayName;
}
