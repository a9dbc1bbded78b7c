/*
 * Describes each Discord size tier and derives three values from its byte limit: a target size
 * that leaves headroom, a bitrate budget for a clip length, and the longest clip that still fits
 * at minimum quality. Get throws if a tier has no entry in All.
 */
using System.Globalization;

namespace Flashback.Core.Models;

/// <summary>
/// Discord delivery limits known when the application was built.
/// </summary>
public sealed record DiscordUploadTarget(
    DiscordUploadTier Id,
    string Name,
    string Description,
    long MaximumBytes)
{
    public static IReadOnlyList<DiscordUploadTarget> All { get; } =
    [
        new DiscordUploadTarget(
            DiscordUploadTier.Free,
            "Discord Free",
            "Fits the 20 MB limit for accounts without Nitro.",
            20_000_000),
        new DiscordUploadTarget(
            DiscordUploadTier.NitroBasic,
            "Nitro Basic",
            "Fits the 50 MB limit for Nitro Basic, and in servers at Boost Level 2.",
            50_000_000),
        new DiscordUploadTarget(
            DiscordUploadTier.ServerBoostLevel3,
            "Boost Level 3 server",
            "Fits the 100 MB limit everyone has in a server at Boost Level 3.",
            100_000_000),
        new DiscordUploadTarget(
            DiscordUploadTier.Nitro,
            "Discord Nitro",
            "Fits Nitro's 1 GB limit.",
            1_000_000_000)
    ];

    public static DiscordUploadTarget Get(DiscordUploadTier tier)
        => All.First(target => target.Id == tier);
    /// <summary>
    /// Headroom is the larger of 262,144 bytes and 2% of the limit. For example, 20,000,000 keeps
    /// 400,000 back, giving a target of 19,600,000.
    /// </summary>
    public long TargetBytes => MaximumBytes - Math.Max(MinimumHeadroomBytes, MaximumBytes / 50);
    public string SizeLabel => FormatSize(MaximumBytes);
    public string DisplayName => $"{Name} · {SizeLabel}";

    /// <summary>
    /// Spends 94% of the target bits over the clip, with the duration floored at 0.1 s. A 60 s clip
    /// on the Free tier gets 2,456,533 bps.
    /// </summary>
    public long GetBudgetBitsPerSecond(double durationSeconds)
        => (long)Math.Floor(TargetBytes * 8d * 0.94 / Math.Max(0.1, durationSeconds));

    /// <summary>
    /// With audio, the minimum is 136,000 bps, so the Free tier fits about 1,083.8 seconds.
    /// </summary>
    public double GetLongestFittingSeconds(bool hasAudio)
        => TargetBytes * 8d * 0.94 / DiscordCompressionBudget.GetMinimumBitsPerSecond(hasAudio);

    /// <summary>
    /// Uses the invariant culture with at most one decimal, so 50,000,000 shows as "50 MB".
    /// </summary>
    public static string FormatSize(long bytes) => bytes >= 1_000_000_000
        ? string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_000_000_000d:0.#} GB")
        : string.Create(CultureInfo.InvariantCulture, $"{bytes / 1_000_000d:0.#} MB");

    public override string ToString() => DisplayName;

    private const long MinimumHeadroomBytes = 262_144;
}
