using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

public sealed record CloudPlan(
    string Id,
    string Name,
    int PriceCents,
    long QuotaBytes,
    long DailyUploadBytes,
    long MaxFileBytes,
    int MaxClips);

public sealed record CloudPolicy(
    string Version,
    CloudLegalPolicy Legal,
    CloudMediaPolicy Media,
    IReadOnlyList<CloudPlan> Plans,
    bool BillingEnabled,
    // Optional on purpose: additive capability fields must not invalidate a
    // cached document or fail a reload during rollout.
    CloudAvailabilityPolicy? Availability = null,
    CloudBillingTerms? BillingTerms = null,
    IReadOnlyList<string>? Features = null,
    CloudSocialPolicy? Social = null)
{
    public const string ClipGameFeature = "clip-game";
    public const string ImageUploadFeature = "image-upload";
    public const string ClipAudienceFeature = "clip-audience";
    public const string ClipTagsFeature = "clip-tags";
    public const string SocialFeature = "social";
    public const string PublicClipsFeature = "public-clips";
    public const string CustomAvatarFeature = "custom-avatar";
    public const string WebSigninFeature = "web-signin";
    public const string PlanChangeFeature = "plan-change";

    /// <summary>
    /// Ordinal, case-sensitive match; a null feature list means no optional feature is offered.
    /// </summary>
    public bool Supports(string feature) =>
        Features?.Any(candidate =>
            string.Equals(candidate, feature, StringComparison.Ordinal)) ?? false;

    // A present-but-disabled image policy must behave exactly like a missing
    // one; the same rule guards UI and capture so they cannot diverge.
    public bool AcceptsImageUploads() =>
        Supports(ImageUploadFeature) && Media?.Image is not null;

    /// <summary>
    /// Social needs both the advertised feature and an explicitly enabled policy; a missing policy
    /// counts as off.
    /// </summary>
    public bool AllowsSocial() => Supports(SocialFeature) && Social?.Enabled == true;

    // Unknown names are dropped rather than failing the document so a newer
    // server can add granularities without breaking older clients. Private (only
    // me) is always honoured.
    public IReadOnlyList<CloudClipAudience> AllowedAudiences(bool image)
    {
        // Without the audience capability the server only guarantees a private clip, so that is
        // the sole choice.
        if (!Supports(ClipAudienceFeature))
            return new[] { CloudClipAudience.Private };

        var names = image ? Social?.Audiences?.Image : Social?.Audiences?.Video;
        // With no audience list for this kind, only the enum's default member, Private, is offered.
        if (names is null) return new[] { CloudClipAudience.Private };

        var result = new List<CloudClipAudience>(4);
        foreach (var name in names)
        {
            // Duplicate names in the server list collapse to one entry; at most a handful exist,
            // hence the small initial capacity.
            if (CloudAudience.TryParse(name, out var audience) && !result.Contains(audience))
                result.Add(audience);
        }
        // Private is always honoured on the server, so always offer it here too.
        if (!result.Contains(CloudClipAudience.Private))
            result.Add(CloudClipAudience.Private);
        // Sorting by enum value gives a stable order regardless of server list order and of
        // Private being appended last.
        result.Sort();
        return result;
    }
}

public sealed record CloudSocialPolicy(
    bool Enabled,
    CloudAudiencePolicy Audiences,
    IReadOnlyList<string> Reactions,
    CloudSocialLimits Limits,
    string WebOrigin);

public sealed record CloudAudiencePolicy(
    IReadOnlyList<string> Video,
    IReadOnlyList<string> Image);
