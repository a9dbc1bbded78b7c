/*
 * Holds the global cloud sharing preferences as an immutable record with defaults. Migrate
 * normalizes a stored copy and Validate reports problems as user-facing messages. Migrate returns
 * defaults for null, cleans the game list, and repairs the schema version and the compression
 * choice; every other property is copied unchanged. A migrated value can therefore still fail
 * Validate, for example with more than 50 games or an upload limit of 0. Validate does not throw
 * and returns an empty list when everything passes.
 */
using System.Linq;

namespace Flashback.Core.Models;

/// <summary>
/// Global settings for FlashbackCloud sharing.
/// </summary>
public sealed record CloudSharingSettings
{
    public const int CurrentSchemaVersion = 1;
    public const int MaximumAutoUploadGames = 50;
    public const int MaximumGameNameLength = 80;
    public const int MinimumPlayingUploadLimitMbps = 1;
    public const int MaximumPlayingUploadLimitMbps = 100;
    public const int DefaultPlayingUploadLimitMbps = 4;

    /// <summary>
    /// Stored values of 0 or less are raised to the current version by Migrate; any other mismatch
    /// is left for Validate to report.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Default privacy for clips.
    /// </summary>
    public CloudClipAudience DefaultAudience { get; init; }

    /// <summary>
    /// Upload clips from the selected games automatically.
    /// </summary>
    public bool AutoUploadEnabled { get; init; }

    /// <summary>Game names selected for automatic uploads.</summary>
    public IReadOnlyList<string> AutoUploadGames { get; init; } = [];

    /// <summary>When an automatically queued clip may begin uploading.</summary>
    public CloudAutoUploadTiming AutoUploadTiming { get; init; }

    /// <summary>
    /// Opt-in setting for uploading voice audio.
    /// </summary>
    public bool VoiceUploadEnabled { get; init; }

    /// <summary>
    /// Upload cap used while a game is being played.
    /// </summary>
    public int PlayingUploadLimitMbps { get; init; } = DefaultPlayingUploadLimitMbps;

    /// <summary>
    /// Decides whether a video may be compressed before upload.
    /// </summary>
    public CloudUploadCompression UploadCompression { get; init; } = CloudUploadCompression.Automatic;

    /// <summary>
    /// A missing stored record becomes a fresh instance with every default applied.
    /// </summary>
    public static CloudSharingSettings Migrate(CloudSharingSettings? stored)
    {
        if (stored is null)
        {
            return new();
        }

        // Treats a null list as empty even though the property defaults to an empty list.
        IReadOnlyList<string> storedGames = stored.AutoUploadGames ?? [];
        // Drops blank names, trims the rest and removes case-insensitive duplicates, keeping the
        // first one: [" Halo", "halo", ""] becomes ["Halo"].
        var games = storedGames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Keeps the stored list instance when cleaning changed nothing under ordinal comparison.
        // Unknown compression values fall back to Automatic, but DefaultAudience and
        // AutoUploadTiming are kept even when undefined.
        var migrated = stored with
        {
            SchemaVersion = stored.SchemaVersion <= 0 ? CurrentSchemaVersion : stored.SchemaVersion,
            AutoUploadGames = games.SequenceEqual(storedGames, StringComparer.Ordinal)
                ? storedGames
                : games,
            UploadCompression = Enum.IsDefined(stored.UploadCompression)
                ? stored.UploadCompression
                : CloudUploadCompression.Automatic,
        };
        return migrated;
    }

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        // Only a version exactly equal to the current one passes.
        if (SchemaVersion is < CurrentSchemaVersion or > CurrentSchemaVersion)
        {
            errors.Add("The Cloud sharing settings version is not supported.");
        }

        if (!Enum.IsDefined(DefaultAudience))
        {
            errors.Add("The default Cloud visibility is not supported.");
        }

        if (!Enum.IsDefined(AutoUploadTiming))
        {
            errors.Add("The automatic upload timing is not supported.");
        }

        var games = AutoUploadGames ?? [];
        // Counts the list as stored, so blank or duplicate entries count toward the limit of 50.
        if (games.Count > MaximumAutoUploadGames)
        {
            errors.Add($"Choose up to {MaximumAutoUploadGames} games for automatic uploads.");
        }

        // Each name must be non-blank, at most 80 characters and free of control characters; one
        // message covers any number of bad names.
        if (games.Any(name => string.IsNullOrWhiteSpace(name)
            || name.Length > MaximumGameNameLength
            || name.Any(char.IsControl)))
        {
            errors.Add("An automatic upload game name is not valid.");
        }

        // Both bounds are inclusive, so 1 through 100 Mbps pass.
        if (PlayingUploadLimitMbps is < MinimumPlayingUploadLimitMbps or > MaximumPlayingUploadLimitMbps)
        {
            errors.Add("The upload limit while playing is not valid.");
        }

        if (!Enum.IsDefined(UploadCompression))
        {
            errors.Add("The upload compression choice is not supported.");
        }
        return errors;
    }
}
