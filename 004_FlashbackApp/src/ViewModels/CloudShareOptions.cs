using System.Collections.ObjectModel;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// One audience choice in the upload sheet.
/// </summary>
/// <remarks>
/// An unavailable option is shown but disabled with its reason and its
/// automation name spelling the reason out. An unavailable option can
/// never be selected.
/// </remarks>
public sealed class CloudAudienceOption : ObservableObject
{
    private bool _isSelected;

    internal CloudAudienceOption(
        CloudClipAudience audience, string? unavailableReason, string? screenshotNote = null)
    {
        Audience = audience;
        UnavailableReason = unavailableReason;
        ScreenshotNote = screenshotNote;
    }

    /// <summary>The audience a Start frame carries.</summary>
    public CloudClipAudience Audience { get; }

    /// <summary>What this choice does to an image, when it differs from a clip.</summary>
    /// <remarks>
    /// Null for a plain choice, so a clip-only sheet reads and sounds exactly as
    /// before. When set, the detail and the name say the same thing, because the
    /// sheet shows the detail and a screen reader reads yet another string.
    /// </remarks>
    public string? ScreenshotNote { get; }

    /// <summary>The audience's display name.</summary>
    public string Title => CloudAudience.DisplayName(Audience);

    /// <summary>What the choice means, restraining enforcement's claim.</summary>
    public string Description => CloudAudienceRules.Describe(Audience);

    /// <summary>The clip-type glyph for this audience; shared with the library.</summary>
    public string Glyph => CloudClipRow.GlyphFor(Audience);

    /// <summary>Why the choice is off, or null when available.</summary>
    public string? UnavailableReason { get; }

    /// <summary>Whether the audience is available; unavailable ones cannot be chosen.</summary>
    public bool IsAvailable => UnavailableReason is null;

    /// <summary>
    /// What the sheet shows alongside the title: a choice you cannot make
    /// says why, otherwise what it means — plus, for an image, any note.
    /// </summary>
    public string DetailText => UnavailableReason is { } reason
        ? reason
        : ScreenshotNote is { } note ? Description + " " + ScreenshotsStayText(note)
        : Description;

    /// <summary>The spelled-out name for assistive technology.</summary>
    public string AutomationName => IsAvailable
        ? Title + ". " + DetailText
        : Title + ". Not available: " + UnavailableReason;

    /// <summary>
    /// The same sentence two different ways: "Can't be deleted from your own device"
    /// reads as a whole sentence; appended after <see cref="Description"/> it needs
    /// its "since".
    /// </summary>
    internal static string ScreenshotsStayText(string reason) =>
        reason.Length == 0
            ? "Screenshots stay as they are."
            : $"Screenshots stay as they are, since {char.ToLowerInvariant(reason[0])}{reason.Substring(1)}";

    /// <summary>Whether this is the sheet's chosen audience.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        // Assigning true to an unavailable option stores false, so the sheet can never hold a
        // disabled audience as its choice; assigning false always clears.
        set => SetProperty(ref _isSelected, value && IsAvailable);
    }
}

/// <summary>
/// The audience sheet's option list and the rule for profile-less labels.
/// </summary>
public static class CloudAudienceRules
{
    /// <summary>The band the server carries for a clip author of 18 or over.</summary>
    public const string AdultBand = "18+";

    /// <summary>What an audience means, restraining enforcement's claim.</summary>
    public static string Describe(CloudClipAudience audience) => audience switch
    {
        CloudClipAudience.Private => "Only you, signed in.",
        CloudClipAudience.Friends => "You and your friends, signed in.",
        CloudClipAudience.Unlisted => "Anyone you send the link to. Not listed on your profile.",
        CloudClipAudience.Public => "Anyone with the link, and anyone who can see your profile.",
        _ => string.Empty,
    };

    /// <summary>
    /// Every audience the sheet lists, each available or disabled with its
    /// reason. Terms that are not current disable friends/public with the
    /// re-acceptance reason ("Review the updated Terms first").
    /// </summary>
    /// <param name="policy">The account's current policy snapshot; absent disables everything remote.</param>
    /// <param name="account">The account, for its profile, age band, and visibility.</param>
    /// <param name="image">
    /// True for a selected screenshot, whose image families decide what a clip's do
    /// not: the server's storage families, the service as a whole, and who may see
    /// an image you shared rather than its profile.
    /// </param>
    public static IReadOnlyList<CloudAudienceOption> Evaluate(
        CloudPolicy? policy, CloudAccount? account, bool image)
        => Evaluate(
            policy,
            image,
            hasProfile: account?.Profile is not null,
            termsCurrent: account?.Legal?.Current != false,
            ageBand: account?.AgeBand,
            profileVisibility: account?.Profile?.Visibility);

    /// <summary>
    /// The sheet's options for a moment that may be a clip, a screenshot, or both.
    /// </summary>
    /// <remarks>
    /// A combined share is sent twice and gets two links, one for the clip and one
    /// for the images, and the server decides what each may reach. So an option
    /// stays available when a clip may reach it: picking it still produces a clip
    /// link, and the image is simply not added to it.
    ///
    /// The note is for that one case — an audience the clip could reach and the
    /// screenshot may not. An audience that is off for a clip is off outright.
    /// </remarks>
    public static IReadOnlyList<CloudAudienceOption> Evaluate(
        CloudPolicy? policy, CloudAccount? account, bool videos, bool screenshots)
    {
        // With only one kind selected, the single-kind list is returned unchanged. Neither kind
        // selected falls back to the clip rules, since image is true only for screenshots alone.
        if (!videos || !screenshots)
        {
            return Evaluate(policy, account, image: !videos && screenshots);
        }

        var asVideos = Evaluate(policy, account, image: false);
        var asScreenshots = Evaluate(policy, account, image: true);
        var options = new List<CloudAudienceOption>();
        // The merge pairs the two lists by position; both come from the same Enum.GetValues order,
        // so index i is the same audience in each.
        foreach (var (option, index) in asVideos.Select((option, index) => (option, index)))
        {
            // A clip decides first: if even a video cannot take this audience, nothing
            // in the selection can, and there is no image family to add a note about.
            if (!option.IsAvailable || asScreenshots[index].UnavailableReason is not { } why)
            {
                options.Add(option);
                continue;
            }

            // Here the clip may reach the audience but the screenshot may not, so the option stays
            // selectable and carries the screenshot's reason as its note instead of disabling it.
            options.Add(new CloudAudienceOption(option.Audience, null, screenshotNote: why));
        }

        return new ReadOnlyCollection<CloudAudienceOption>(options);
    }

    /// <summary>
    /// Every audience the sheet lists, each available or disabled with its
    /// reason, for the server's per-kind image limits.
    /// </summary>
    public static IReadOnlyList<CloudAudienceOption> Evaluate(
        CloudPolicy? policy,
        bool image,
        bool hasProfile,
        bool termsCurrent,
        string? ageBand,
        string? profileVisibility)
    {
        var options = new List<CloudAudienceOption>();
        // Every enum member gets a row, including ones the switch below does not name; those land
        // on the default reason and show as disabled.
        foreach (var audience in Enum.GetValues<CloudClipAudience>())
        {
            options.Add(new CloudAudienceOption(
                audience,
                UnavailableReason(
                    policy, audience, image, hasProfile, termsCurrent, ageBand,
                    profileVisibility)));
        }

        return new ReadOnlyCollection<CloudAudienceOption>(options);
    }

    /// <summary>Why an audience is not available, or null when it is.</summary>
    public static string? UnavailableReason(
        CloudPolicy? policy,
        CloudClipAudience audience,
        bool image,
        bool hasProfile,
        bool termsCurrent,
        string? ageBand,
        string? profileVisibility)
    {
        // With no policy snapshot only Link counts as allowed, and social is off, so Friends and
        // Public report "isn't open yet" and Private is unavailable.
        var audiences = policy?.AllowedAudiences(image) ?? [CloudClipAudience.Unlisted];
        var social = policy?.AllowsSocial() ?? false;

        switch (audience)
        {
            // Link is returned before any policy or account check, so it stays available even with
            // no policy, no profile or out-of-date Terms.
            case CloudClipAudience.Unlisted:
                return null;
            case CloudClipAudience.Private:
                return audiences.Contains(CloudClipAudience.Private)
                    ? null
                    : "Only me isn't available on Flashback Cloud yet.";
            case CloudClipAudience.Friends:
                // The server's social switch and the per-kind audience list must both allow
                // Friends; either one missing gives the "not open yet" reason, which comes before
                // the profile and Terms reasons.
                if (!social || !audiences.Contains(CloudClipAudience.Friends))
                {
                    return image
                        ? "Sharing screenshots with friends isn't open yet."
                        : "Friends sharing isn't open yet.";
                }

                if (!hasProfile)
                {
                    return "Choose a @username first.";
                }

                return termsCurrent ? null : "Review the updated Terms first.";
            case CloudClipAudience.Public:
                // Checks run in a fixed order, so the user sees only the first blocker: service
                // availability, then @username, then Terms, then age band, then profile
                // visibility.
                if (!social || !audiences.Contains(CloudClipAudience.Public))
                {
                    return image
                        ? "Public screenshots aren't open yet."
                        : "Public clips aren't open yet.";
                }

                if (!hasProfile)
                {
                    return "Choose a @username first.";
                }

                if (!termsCurrent)
                {
                    return "Review the updated Terms first.";
                }

                // Only the exact ordinal "18+" passes; a null band asks for a date of birth, while
                // any other band, including a differently written adult band, is told it is under
                // age.
                if (!string.Equals(ageBand, AdultBand, StringComparison.Ordinal))
                {
                    return ageBand is null
                        ? "Add your date of birth in your profile first."
                        : "Public clips are for ages 18 and up.";
                }

                // Only "signed_in" or "everyone" pass; a null visibility, or any other value,
                // gives the profile reason, so this check also fails without a profile value.
                if (profileVisibility is not ("signed_in" or "everyone"))
                {
                    return "Let everyone signed in see your profile first.";
                }

                return null;
            default:
                return "This choice isn't available.";
        }
    }
}

/// <summary>
/// The server declined the upload because the updated Terms were not accepted (HTTP 451).
/// </summary>
public sealed class CloudTermsNotAcceptedException(Exception? innerException)
    : InvalidOperationException("Accept the updated Terms to use profiles and friends.", innerException);
