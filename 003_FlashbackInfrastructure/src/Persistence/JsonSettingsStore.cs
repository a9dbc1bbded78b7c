/*
 * Stores RecordingSettings as a JSON file and passes every load and save through one semaphore.
 * LoadAsync reads the document, rejects newer schemas, upgrades older ones to schema 22 and
 * validates the result. Missing or malformed files go to recovery, and the first successful load
 * makes one-time backup and schema-21 copies of the file it read. SaveAsync writes a flushed
 * temporary file and swaps it in with File.Replace, which keeps the previous file as the backup.
 * An AV1 codec choice is written as H264 plus a separate boolean flag and folded back on read, and
 * a load that fails with an I/O-style error blocks saves from this instance until a later load
 * succeeds.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Logging;

namespace Flashback.Infrastructure.Persistence;

public sealed partial class JsonSettingsStore : ISettingsStore, IDisposable
{
    /// <summary>
    /// Used when the stored SchemaVersion is above 22. NotSupportedException skips the recovery
    /// filter and reaches LoadAsync's outer handler, so this text ends up in LastLoadWarning.
    /// </summary>
    private const string NewerSettingsMessage = "These settings require a newer Flashback version. Install that version instead of resetting them.";
    private readonly ApplicationPaths _paths;
    /// <summary>
    /// LoadAsync reads through this delegate. The internal constructor can supply one, and
    /// otherwise it is ReadSettingsDocumentAsync. SaveAsync's check of the current file calls
    /// ReadSettingsDocumentAsync directly and does not use this delegate.
    /// </summary>
    private readonly Func<CancellationToken, Task<JsonDocument>> _readSettingsDocumentAsync;
    /// <summary>
    /// Single-slot gate, so LoadAsync and SaveAsync on one instance never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set at the start of every load and cleared only after the load and its copies succeed. While
    /// it is true, SaveAsync refuses to write. It starts false, so a save before any load is not
    /// blocked.
    /// </summary>
    private bool _loadFailed;
    internal const string Av1PreferenceProperty = "Av1VideoCodecPreferred";
    private const string CodecPreferenceProperty = "VideoCodecPreference";
    /// <summary>
    /// Three increasing waits, each twice the previous one.
    /// </summary>
    private static readonly TimeSpan[] ReadRetryDelays =
    [
        TimeSpan.FromMilliseconds(75),
        TimeSpan.FromMilliseconds(150),
        TimeSpan.FromMilliseconds(300)
    ];
    /// <summary>
    /// Case-insensitive names let hand-edited keys bind. WriteIndented shapes SerializeSettings'
    /// bytes, but a Utf8JsonWriter passed to the serializer formats by its own options, so
    /// SerializeWithoutIndenting stays compact.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public JsonSettingsStore(ApplicationPaths paths) : this(paths, null)
    {
    }

    internal JsonSettingsStore(
        ApplicationPaths paths,
        Func<CancellationToken, Task<JsonDocument>>? readSettingsDocumentAsync)
    {
        _paths = paths;
        _readSettingsDocumentAsync = readSettingsDocumentAsync ?? ReadSettingsDocumentAsync;
    }

    /// <summary>
    /// Returns settings upgraded to schema 22. I/O, permission and newer-schema failures are
    /// logged, kept in LastLoadWarning and rethrown as IOException.
    /// </summary>
    public async Task<RecordingSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Set before any work, so every exit other than the successful return keeps saves
            // blocked, including cancellation and unexpected exceptions.
            _loadFailed = true;
            LastLoadWarning = null;
            RecordingSettings settings;
            int loadedSchemaVersion;
            try
            {
                // ReadingStoredText turns unreadable-text failures into InvalidDataException, so
                // those also fall into the recovery filter below and do not escape.
                using var document = await _readSettingsDocumentAsync(cancellationToken).ConfigureAwait(false);
                (settings, loadedSchemaVersion) = DeserializeSettings(document);
            }
            catch (Exception failure) when (
                failure is FileNotFoundException or DirectoryNotFoundException or JsonException or InvalidDataException)
            {
                (settings, loadedSchemaVersion) = await RecoverSettingsAsync(failure, cancellationToken).ConfigureAwait(false);
            }

            // An existing backup is never replaced here. WriteNewFileAtomicallyAsync also refuses
            // to overwrite a backup that appears in the meantime.
            if (File.Exists(_paths.SettingsFile) && !File.Exists(_paths.SettingsBackupFile))
            {
                await CopyToNewFileAtomicallyAsync(_paths.SettingsFile, _paths.SettingsBackupFile, cancellationToken).ConfigureAwait(false);
            }

            // Files older than 22 get a one-time copy before a later save can overwrite them with
            // migrated content. For example, a schema 18 file is copied on the first load, and
            // later loads skip this because the copy exists.
            if (loadedSchemaVersion < 22
                && File.Exists(_paths.SettingsFile)
                && !File.Exists(_paths.SettingsSchema21File))
            {
                await CopyToNewFileAtomicallyAsync(_paths.SettingsFile, _paths.SettingsSchema21File, cancellationToken).ConfigureAwait(false);
            }

            _loadFailed = false;
            return settings;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // The preferences file and all recovery copies are intentionally left untouched.
            LastLoadWarning =
                "Flashback could not safely load or back up the existing settings. "
                + "Close any process using the settings files or restore its read permissions, then reopen Flashback. "
                + "The existing files were preserved and defaults were not applied. " + exception.Message;
            // The warning is logged before the IOException is thrown. If writing the log fails,
            // that exception propagates instead.
            await WriteRecoveryWarningAsync(LastLoadWarning, exception).ConfigureAwait(false);
            throw new IOException(LastLoadWarning, exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns schema-22 settings plus the version they were stored as. It throws
    /// InvalidDataException for anything recovery should handle and NotSupportedException for newer
    /// files.
    /// </summary>
    private static (RecordingSettings Settings, int LoadedSchemaVersion) DeserializeSettings(JsonDocument document)
    {
        if (document.RootElement.ValueKind is not JsonValueKind.Object)
        {
            throw new InvalidDataException("The settings file did not contain a JSON object.");
        }

        // Names compare case-insensitively, and if the property is repeated, the last occurrence
        // is used.
        var schemaVersion = ReadingStoredText(() => document.RootElement
            .EnumerateObject()
            .LastOrDefault(property => IsSettingName(property, nameof(RecordingSettings.SchemaVersion))));
        var hasSchemaVersion = schemaVersion.Value.ValueKind is not JsonValueKind.Undefined;
        // Only an integer above 22 counts as newer. Any other kind of value falls through to the
        // serializer.
        if (hasSchemaVersion
            && schemaVersion.Value.ValueKind is JsonValueKind.Number
            && schemaVersion.Value.TryGetInt32(out var storedSchemaVersion)
            && storedSchemaVersion > 22)
        {
            throw new NotSupportedException(
                NewerSettingsMessage);
        }

        // AV1 flags are folded into VideoCodecPreference before binding, so the record sees a
        // single codec value.
        var loaded = JsonSerializer.Deserialize<RecordingSettings>(
            ReadingStoredText(() => ReadAv1CodecPreferences(document.RootElement)),
            SerializerOptions)
            ?? throw new InvalidDataException("The settings file did not contain any settings.");
        // A file with no SchemaVersion counts as version 0 and takes every migration step below,
        // including the version-4 reset.
        var loadedSchemaVersion = hasSchemaVersion ? loaded.SchemaVersion : 0;
        if (loadedSchemaVersion < 0)
        {
            throw new InvalidDataException("The settings file contained an invalid schema version.");
        }

        // Current files are only normalized, not migrated. Any remaining validation error sends
        // the load into recovery instead of using the values.
        if (loadedSchemaVersion == 22)
        {
            var current = loaded with
            {
                CloudSharing = CloudSharingSettings.Migrate(loaded.CloudSharing),
                SystemAudioVolumePercent = CaptureVolume.ClampPercent(loaded.SystemAudioVolumePercent),
                MicrophoneVolumePercent = CaptureVolume.ClampPercent(loaded.MicrophoneVolumePercent),
                InputOverlayKeys = InputOverlayLayout.KeysFor(loaded.InputOverlayPreset, loaded.InputOverlayKeys),
                InputOverlayPressedColor = InputOverlayColor.NormalizeHex(loaded.InputOverlayPressedColor)
            };
            if (current.Validate().Count != 0)
            {
                throw new InvalidDataException("The settings file contained values Flashback could not safely use.");
            }

            return (current, loadedSchemaVersion);
        }

        // Only the exact old default combination is detected. For example, Quality, 1440p,
        // 60 fps and 30 Mbps becomes 21 Mbps, while any user-tuned value is kept.
        var migratedFromLegacyDefault =
            loadedSchemaVersion < 13
            && loaded.Preset == RecordingPreset.Quality
            && loaded.OutputResolution == OutputResolution.QuadHd1440
            && loaded.FramesPerSecond == 60
            && loaded.BitrateMbps == 30;
        // Before 16, the single legacy position is expanded into separate keyboard and mouse
        // coordinates.
        var overlayPlacement = loadedSchemaVersion < 16
            ? InputOverlayPlacement.FromLegacy(loaded.InputOverlayPosition)
            : new InputOverlayPlacement(
                loaded.InputOverlayKeyboardX,
                loaded.InputOverlayKeyboardY,
                loaded.InputOverlayMouseX,
                loaded.InputOverlayMouseY);
        // Older presets at their former default bitrate are remapped. For example, Balanced at 18
        // on schema 15 becomes 15. Below 13, the legacy-default check can still override this:
        // Quality, 1440p, 60 fps and 30 Mbps goes to 21.
        var migratedBitrateMbps = loadedSchemaVersion < 17
            ? GetEfficientPresetBitrate(loaded)
            : loaded.BitrateMbps;
        var smartClipLengths = loadedSchemaVersion < 18
            ? SmartClipLengthSettings.CreateDefaults(loaded.ClipDurationSeconds)
            : SmartClipLengthSettings.Migrate(loaded.SmartClipLengths, loaded.ClipDurationSeconds);
        var gameProfiles = loadedSchemaVersion < 18
            ? new GameProfileSet()
            : GameProfileSet.Migrate(loaded.GameProfiles);
        // Separate tracks exist only from schema 18 on. Before that this is false, which also
        // forces the exclusion to None.
        var separateAudioTracks = loadedSchemaVersion >= 18 && loaded.SeparateAudioTracks;
        // Only versions below 22 reach this point, so the old CaptureSystemAudio flag is what ends
        // up in SeparateAudioTracks.
        var captureSystemAudio = loadedSchemaVersion < 22 ? loaded.CaptureSystemAudio : separateAudioTracks;
        // An exclusion survives only when both flags are on. Schema 21 copies AudioExclusion,
        // schema 20 maps the obsolete AudioException enum, and older files map ExcludeDiscordAudio
        // to Discord.
        var exclusion = separateAudioTracks && captureSystemAudio
            ? loadedSchemaVersion switch
            {
                > 20 => loaded.AudioExclusion,
#pragma warning disable CS0618
                20 => loaded.AudioException switch
                {
                    AudioExceptionType.ExcludeDiscord => EditableAudioExclusion.Discord,
                    AudioExceptionType.ExcludeThisApp => EditableAudioExclusion.CurrentProcessTree,
                    AudioExceptionType.ExcludeCustomProcess => EditableAudioExclusion.CustomProcesses,
                    _ => EditableAudioExclusion.None
                },
#pragma warning restore CS0618
                _ => loaded.ExcludeDiscordAudio ? EditableAudioExclusion.Discord : EditableAudioExclusion.None
            }
            : EditableAudioExclusion.None;

        // Every version below 22 leaves here stamped as 22. Fields newer than the file get
        // defaults, and files older than 12 turn rich presence on. A custom sound path before 20
        // selects the Custom preset. ExcludeDiscordAudio is cleared because its value now lives in
        // AudioExclusion.
        var migrated = loaded with
        {
            SchemaVersion = 22,
            BitrateMbps = migratedFromLegacyDefault ? 21 : migratedBitrateMbps,
            SegmentDurationSeconds = loadedSchemaVersion < 14
                ? Math.Min(loaded.ClipDurationSeconds, 300)
                : loaded.SegmentDurationSeconds,
            DiscordRichPresenceEnabled = loadedSchemaVersion < 12 || loaded.DiscordRichPresenceEnabled,
            InputOverlayKeyboardX = overlayPlacement.KeyboardX,
            InputOverlayKeyboardY = overlayPlacement.KeyboardY,
            InputOverlayMouseX = overlayPlacement.MouseX,
            InputOverlayMouseY = overlayPlacement.MouseY,
            InputOverlayKeys = InputOverlayLayout.KeysFor(loaded.InputOverlayPreset, loaded.InputOverlayKeys),
            InputOverlayPressedColor = InputOverlayColor.NormalizeHex(loaded.InputOverlayPressedColor),
            VideoCodecPreference = loadedSchemaVersion < 18
                ? CaptureVideoCodecPreference.H264
                : loaded.VideoCodecPreference,
            SeparateAudioTracks = captureSystemAudio,
            AudioExclusion = exclusion,
            AudioOutputDeviceId = loadedSchemaVersion < 22 ? null : loaded.AudioOutputDeviceId,
            // Preserve valid user intent, clamp it for safe capture mixing.
            SystemAudioVolumePercent = CaptureVolume.ClampPercent(loaded.SystemAudioVolumePercent),
            MicrophoneVolumePercent = CaptureVolume.ClampPercent(loaded.MicrophoneVolumePercent),
            ExcludeDiscordAudio = false,
            LibraryViewMode = loadedSchemaVersion < 19 ? LibraryViewMode.Grid : loaded.LibraryViewMode,
            LibrarySortOrder = loadedSchemaVersion < 20 ? LibrarySortOrder.NewestFirst : loaded.LibrarySortOrder,
            ClipSoundPreset = loadedSchemaVersion < 20
                ? string.IsNullOrWhiteSpace(loaded.CustomClipSoundPath)
                    ? ClipSoundPreset.None
                    : ClipSoundPreset.Custom
                : loaded.ClipSoundPreset,
            SmartClipLengths = smartClipLengths,
            GameProfiles = gameProfiles,
            CloudSharing = new CloudSharingSettings()
        };
        // Files older than 4 lose their capture choices for a fixed Balanced, 1080p, 15 Mbps setup
        // using Windows Graphics Capture, which replaces every bitrate computed above.
        if (loadedSchemaVersion < 4)
        {
            migrated = migrated with
            {
                Preset = RecordingPreset.Balanced,
                OutputResolution = OutputResolution.FullHd1080,
                BitrateMbps = 15,
                CaptureApi = CaptureApi.WindowsGraphicsCapture,
                SegmentDurationSeconds = Math.Min(loaded.ClipDurationSeconds, 300)
            };
        }

        // A failure here throws InvalidDataException, so LoadAsync falls back to recovery instead
        // of using half-migrated values.
        if (migrated.Validate().Count != 0)
        {
            throw new InvalidDataException("The settings file contained values Flashback could not safely use after migration.");
        }

        return (migrated, loadedSchemaVersion);
    }

    /// <summary>
    /// Converts InvalidOperationException into InvalidDataException, which LoadAsync's recovery
    /// filter catches. All other exceptions pass through unchanged.
    /// </summary>
    private static T ReadingStoredText<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (InvalidOperationException exception)
        {
            // Strict JSON validation may reject malformed non-ASCII text as UTF-8.
            // Routing it through default safe recovery is more consistent than failing open.
            throw new InvalidDataException("The settings file contained text that could not be read.", exception);
        }
    }

    /// <summary>
    /// Opens a fresh AppLog for the warning and disposes it once the write completes.
    /// </summary>
    private async Task WriteRecoveryWarningAsync(string message, Exception exception)
    {
        using var recoveryLog = new AppLog(_paths);
        await recoveryLog.WriteAsync("WARN", message, exception).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps each preset's earlier default bitrate to its newer one. Any other pair, including a
    /// preset at a custom bitrate, is returned unchanged.
    /// </summary>
    private static int GetEfficientPresetBitrate(RecordingSettings settings) => (settings.Preset, settings.BitrateMbps) switch
    {
        (RecordingPreset.Competitive, 12) => 10,
        (RecordingPreset.Balanced, 18) => 15,
        (RecordingPreset.Quality, 24) => 21,
        (RecordingPreset.HighMotion, 28) => 24,
        _ => settings.BitrateMbps
    };

    /// <summary>
    /// Compact UTF-8 output without the AV1 split that SerializeSettings applies, so
    /// VideoCodecPreference appears exactly as stored in the record.
    /// </summary>
    public static byte[] SerializeWithoutIndenting(RecordingSettings settings)
    {
        var buffer = new ArrayBufferWriter<byte>(4096);
        using var writer = new Utf8JsonWriter(buffer);
        JsonSerializer.Serialize(writer, settings, SerializerOptions);
        // Copies only the written bytes. The 4096-byte starting capacity grows as needed.
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// The on-disk format used by SaveAsync: settings become a node first so the AV1 choice can be
    /// rewritten, then indented bytes are produced.
    /// </summary>
    internal static byte[] SerializeSettings(RecordingSettings settings)
    {
        var node = JsonSerializer.SerializeToNode(settings, SerializerOptions)
            ?? throw new InvalidDataException("The settings could not be serialized.");
        WriteAv1CodecPreferences(node);
        return JsonSerializer.SerializeToUtf8Bytes(node, SerializerOptions);
    }

    /// <summary>
    /// Walks the whole tree, so nested objects with their own numeric VideoCodecPreference are
    /// rewritten too. Av1 becomes H264 plus "Av1VideoCodecPreferred": true, which
    /// CopyWithAv1CodecPreferences reverses on load.
    /// </summary>
    internal static void WriteAv1CodecPreferences(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // Human-editable settings use AV1 as a separate switch. JsonElement cannot
            // mutate nested JSON objects one level at a time, so edit the nodes directly.
            if (obj[CodecPreferenceProperty] is JsonValue codecValue
                && codecValue.TryGetValue<int>(out var codec)
                && codec == (int)CaptureVideoCodecPreference.Av1)
            {
                obj[CodecPreferenceProperty] = (int)CaptureVideoCodecPreference.H264;
                obj[Av1PreferenceProperty] = true;
            }

            // OfType drops null property values, which have no node to visit.
            foreach (var property in obj.Select(property => property.Value).OfType<JsonNode>().ToArray())
            {
                WriteAv1CodecPreferences(property);
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array.OfType<JsonNode>().ToArray())
            {
                WriteAv1CodecPreferences(item);
            }
        }
    }

    /// <summary>
    /// When no boolean flag appears at any depth, the original element is returned and nothing is
    /// copied. Otherwise the tree is rebuilt with the flags removed.
    /// </summary>
    internal static JsonElement ReadAv1CodecPreferences(JsonElement root)
    {
        if (!HasAv1CodecPreference(root))
        {
            return root;
        }

        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes its output into the stream before
        // the buffer is read.
        using (var writer = new Utf8JsonWriter(stream))
        {
            CopyWithAv1CodecPreferences(root, writer);
        }

        // GetBuffer can be longer than the data, so the span is cut to Length. The result is
        // parsed from those bytes and is then returned independently of the disposed stream.
        return JsonSerializer.Deserialize<JsonElement>(stream.GetBuffer().AsSpan(0, (int)stream.Length));
    }

    /// <summary>
    /// Stops at the first boolean flag found at any depth.
    /// </summary>
    private static bool HasAv1CodecPreference(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Any(property =>
            IsAv1Preference(property) || HasAv1CodecPreference(property.Value)),
        JsonValueKind.Array => element.EnumerateArray().Any(HasAv1CodecPreference),
        _ => false
    };

    private static void CopyWithAv1CodecPreferences(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                // The last boolean flag in this object decides. A false flag, or no flag, leaves
                // the codec as written. The flag only affects a VideoCodecPreference in the same
                // object.
                var av1 = element.EnumerateObject().LastOrDefault(IsAv1Preference).Value.ValueKind == JsonValueKind.True;
                writer.WriteStartObject();
                // Boolean flags are left out of the copy, so the record never binds them. A
                // non-boolean value under that name is copied like any other property.
                foreach (var property in element.EnumerateObject().Where(property => !IsAv1Preference(property)))
                {
                    writer.WritePropertyName(property.Name);
                    // Only a numeric H264 value is upgraded. For example, H264 with the flag set
                    // to true reads as Av1, while any other codec value wins over the flag.
                    if (av1
                        && IsSettingName(property, CodecPreferenceProperty)
                        && property.Value.ValueKind == JsonValueKind.Number
                        && property.Value.TryGetInt32(out var preference)
                        && preference == (int)CaptureVideoCodecPreference.H264)
                    {
                        writer.WriteNumberValue((int)CaptureVideoCodecPreference.Av1);
                    }
                    else
                    {
                        CopyWithAv1CodecPreferences(property.Value, writer);
                    }
                }

                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    CopyWithAv1CodecPreferences(item, writer);
                }

                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                // Strings are decoded and re-encoded instead of copied raw, so malformed text
                // fails here rather than passing through.
                writer.WriteStringValue(element.GetString());
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    /// <summary>
    /// Only JSON true or false counts as the flag.
    /// </summary>
    private static bool IsAv1Preference(JsonProperty property) =>
        IsSettingName(property, Av1PreferenceProperty)
        && property.Value.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>
    /// Ordinal, case-insensitive comparison, in line with the case-insensitive binding in
    /// SerializerOptions.
    /// </summary>
    private static bool IsSettingName(JsonProperty property, string name) =>
        string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validation runs before the gate is taken. Invalid settings are rejected with every message
    /// joined by newlines, and no file is touched.
    /// </summary>
    public async Task SaveAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
    {
        var validationErrors = settings.Validate();
        if (validationErrors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, validationErrors), nameof(settings));
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;

        try
        {
            if (_loadFailed)
            {
                throw new IOException("Settings could not be loaded safely. Existing preferences will not be overwritten.");
            }

            _paths.EnsureAppDataCreated();
            // The temporary file sits beside the settings file and gets a unique name, so
            // File.Replace and File.Move stay within one directory.
            temporaryPath = _paths.SettingsFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            var bytes = SerializeSettings(settings);
            await WriteDurableFileAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
            // Last cancellation point before the swap.
            cancellationToken.ThrowIfCancellationRequested();
            if (File.Exists(_paths.SettingsFile))
            {
                // The file about to be replaced must still parse as a supported schema. If it has
                // become unreadable or newer, the exception aborts the save and the file stays in
                // place.
                using var existing = await ReadSettingsDocumentAsync(cancellationToken).ConfigureAwait(false);
                DeserializeSettings(existing);
                // Moves the previous settings into SettingsBackupFile, replacing the older backup.
                File.Replace(temporaryPath, _paths.SettingsFile, _paths.SettingsBackupFile);
                return;
            }

            // With no settings file, an existing backup or corrupt copy means there is earlier
            // data that no load has restored, so the save refuses.
            if (File.Exists(_paths.SettingsBackupFile) || HasRecoveryEvidence())
            {
                throw new IOException("Load and recover the existing settings backup before saving new preferences.");
            }

            // A first save writes the same bytes to the backup before creating the settings file.
            // If the backup write fails, no settings file is created.
            await WriteNewFileAtomicallyAsync(_paths.SettingsBackupFile, bytes, cancellationToken).ConfigureAwait(false);
            File.Move(temporaryPath, _paths.SettingsFile);
        }
        finally
        {
            // Deletion is nested so the gate is released even if it throws. After a successful
            // Replace or Move the temporary path no longer exists, and Delete does nothing.
            try
            {
                if (temporaryPath is not null) File.Delete(temporaryPath);
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    /// <summary>
    /// CreateNew fails if the path already exists. Write-through plus Flush(true) pushes the bytes
    /// to disk before the caller renames the file.
    /// </summary>
    private static async Task WriteDurableFileAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var stream = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            4096,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await using var _ = stream;
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Reads the whole source into memory, then writes it through the temporary-file-and-move path.
    /// </summary>
    private static async Task CopyToNewFileAtomicallyAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(sourcePath, cancellationToken).ConfigureAwait(false);
        await WriteNewFileAtomicallyAsync(destinationPath, bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// File.Move without overwrite throws if the path exists, so an existing copy is never
    /// replaced. The finally removes the temporary file when the write or the move fails.
    /// </summary>
    private static async Task WriteNewFileAtomicallyAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await WriteDurableFileAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, path);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// True for the fixed corrupt-file path or for any file matching settings.corrupt.*.json in
    /// LocalDataRoot.
    /// </summary>
    private bool HasRecoveryEvidence() => File.Exists(_paths.CorruptSettingsFile) ||
        (Directory.Exists(_paths.LocalDataRoot) &&
         Directory.EnumerateFiles(_paths.LocalDataRoot, "settings.corrupt.*.json").Any());

    /// <summary>
    /// Reset to null at the start of each load and set when a load fails with an I/O-style error.
    /// </summary>
    public string? LastLoadWarning { get; private set; }

    /// <summary>
    /// Disposes the gate, so later LoadAsync or SaveAsync calls fail when they try to wait on it.
    /// </summary>
    public void Dispose() => _gate.Dispose();
}
