using System.Globalization;
using System.Text.Json;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class JsonSettingsStore
{
    /// <summary>
    /// Reads and parses settings.json. A missing file throws FileNotFoundException and malformed
    /// JSON throws JsonException; a file held open by another process is retried briefly.
    /// </summary>
    private Task<JsonDocument> ReadSettingsDocumentAsync(CancellationToken cancellationToken)
        => ReadJsonDocumentAsync(_paths.SettingsFile, cancellationToken);

    private static async Task<JsonDocument> ReadJsonDocumentAsync(string path, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    4096,
                    FileOptions.Asynchronous | FileOptions.SequentialScan);
                return await JsonDocument.ParseAsync(stream, default, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException) when (attempt < ReadRetryDelays.Length && File.Exists(path))
            {
                await Task.Delay(ReadRetryDelays[attempt], cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Called when settings.json is missing or unreadable. On a first run (no file, no backup,
    /// no earlier recovery) the defaults are returned and nothing is written. Otherwise an
    /// unreadable file is kept under a settings.corrupt name, the backup is restored when it
    /// reads, else the defaults are written, and the warning is logged and kept in
    /// LastLoadWarning. A backup from a newer version throws before anything is moved.
    /// </summary>
    private async Task<(RecordingSettings Settings, int LoadedSchemaVersion)> RecoverSettingsAsync(
        Exception failure,
        CancellationToken cancellationToken)
    {
        var settingsMissing = failure is FileNotFoundException or DirectoryNotFoundException;
        if (settingsMissing && !File.Exists(_paths.SettingsBackupFile) && !HasRecoveryEvidence())
        {
            return (new RecordingSettings(), RecordingSettings.CurrentSchemaVersion);
        }

        (RecordingSettings Settings, int LoadedSchemaVersion)? restored = null;
        var backupUnreadable = false;
        if (File.Exists(_paths.SettingsBackupFile))
        {
            try
            {
                using var backup = await ReadJsonDocumentAsync(_paths.SettingsBackupFile, cancellationToken).ConfigureAwait(false);
                restored = DeserializeSettings(backup);
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                backupUnreadable = true;
            }
        }

        _paths.EnsureAppDataCreated();
        string? keptAs = settingsMissing ? null : MoveAsideAsCorrupt(_paths.SettingsFile);
        if (backupUnreadable)
        {
            MoveAsideAsCorrupt(_paths.SettingsBackupFile);
        }

        (RecordingSettings Settings, int LoadedSchemaVersion) result;
        if (restored is { } fromBackup)
        {
            // The backup's own bytes become the settings file, so an older schema is still
            // copied aside by LoadAsync before any save rewrites it.
            await CopyToNewFileAtomicallyAsync(_paths.SettingsBackupFile, _paths.SettingsFile, cancellationToken).ConfigureAwait(false);
            result = fromBackup;
            LastLoadWarning = keptAs is null
                ? "Flashback's settings file was missing, so your settings were restored from the backup."
                : $"Flashback could not read its settings file, so your settings were restored from the backup. The unreadable file was kept as {Path.GetFileName(keptAs)}.";
        }
        else
        {
            var defaults = new RecordingSettings();
            await WriteNewFileAtomicallyAsync(_paths.SettingsFile, SerializeSettings(defaults), cancellationToken).ConfigureAwait(false);
            result = (defaults, RecordingSettings.CurrentSchemaVersion);
            LastLoadWarning = "Flashback could not read its settings or their backup, so it started with the default settings. The unreadable files were kept beside them.";
        }

        await WriteRecoveryWarningAsync(LastLoadWarning, failure).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Renames an unreadable settings file to settings.corrupt.json, or to a time-stamped
    /// settings.corrupt.*.json when that name is taken, and returns the new path.
    /// </summary>
    private string MoveAsideAsCorrupt(string path)
    {
        var destination = File.Exists(_paths.CorruptSettingsFile)
            ? Path.Combine(
                _paths.LocalDataRoot,
                string.Create(CultureInfo.InvariantCulture, $"settings.corrupt.{DateTime.UtcNow:yyyyMMddHHmmssfff}.{Guid.NewGuid():N}.json"))
            : _paths.CorruptSettingsFile;
        File.Move(path, destination);
        return destination;
    }
}
