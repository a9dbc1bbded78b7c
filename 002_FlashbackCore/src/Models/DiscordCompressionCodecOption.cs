/*
 * Lists the selectable Discord re-encode strategies with their display text. ToString returns only
 * Name, so a control that shows these records directly shows the short label.
 */
namespace Flashback.Core.Models;

/// <summary>A selectable Discord re-encode strategy.</summary>
public sealed record DiscordCompressionCodecOption(
    DiscordCompressionCodec Id,
    string Name,
    string Description)
{
    public static IReadOnlyList<DiscordCompressionCodecOption> All { get; } =
    [
        new DiscordCompressionCodecOption(
            DiscordCompressionCodec.Compatible,
            "H.264 compatibility",
            "Best playback support across Discord and Windows."),
        new DiscordCompressionCodecOption(
            DiscordCompressionCodec.Efficient,
            "Smaller file",
            "Uses hardware AV1 or HEVC when available, then falls back safely."),
    ];

    public override string ToString() => Name;
}
