/*
 * Tests a settings store that keeps settings as JSON in a temporary folder, together with a backup
 * file and copies of unreadable files. They check that settings saved by one store are read back
 * by a fresh store on the same paths, and that an unreadable file falls back to the backup and
 * then to defaults. They also check that a versioned save applies an edit only when the stored
 * settings fail the given check.
 */
using Flashback.Core.Models;
using Flashback.Core.Services;
using Flashback.Infrastructure.Persistence;

namespace Flashback.Tests.Infrastructure;

public sealed class JsonSettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so every test gets its own folder,
    /// and Dispose removes it.
    /// </summary>
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task SettingsAreSavedAndReadBack()
    {
        using var store = new JsonSettingsStore(_folder.Paths);
        var first = await store.LoadAsync();
        // The first load, before any save, returns settings without creating the settings file.
        Assert.False(File.Exists(_folder.Paths.SettingsFile));

        await store.SaveAsync(first with
        {
            ClipDurationSeconds = 120,
            Preset = RecordingPreset.Quality,
            VideoCodecPreference = CaptureVideoCodecPreference.Av1,
            ClipSoundPreset = ClipSoundPreset.None,
            ClipDirectory = _folder.Captures
        });
        // A second store on the same paths has to read the values from disk, because it shares
        // nothing in memory with the first store.
        using var reopened = new JsonSettingsStore(_folder.Paths);
        var loaded = await reopened.LoadAsync();

        Assert.Equal(
            (120, RecordingPreset.Quality, CaptureVideoCodecPreference.Av1, ClipSoundPreset.None, _folder.Captures),
            (loaded.ClipDurationSeconds, loaded.Preset, loaded.VideoCodecPreference, loaded.ClipSoundPreset, loaded.ClipDirectory));
        Assert.Null(reopened.LastLoadWarning);
        // A single save is enough to leave a backup file next to the settings file.
        Assert.True(File.Exists(_folder.Paths.SettingsBackupFile));
    }

    [Fact]
    public async Task AnUnreadableSettingsFileIsRecoveredFromTheBackupOrElseDefaults()
    {
        using (var store = new JsonSettingsStore(_folder.Paths))
        {
            await store.LoadAsync();
            await store.SaveAsync(new RecordingSettings { ClipDurationSeconds = 90 });
            // The second save keeps the 90-second settings as the backup, and the recovery below
            // expects exactly that value.
            await store.SaveAsync(new RecordingSettings { ClipDurationSeconds = 60 });
        }

        // Truncated JSON makes the main file unreadable while the backup still holds the earlier
        // save.
        File.WriteAllText(_folder.Paths.SettingsFile, "{ \"ClipDurationSeconds\": ");
        using var recovering = new JsonSettingsStore(_folder.Paths);
        var restored = await recovering.LoadAsync();

        Assert.Equal(90, restored.ClipDurationSeconds);
        Assert.NotNull(recovering.LastLoadWarning);
        // The unreadable text is kept word for word in the corrupt-settings file.
        Assert.Equal("{ \"ClipDurationSeconds\": ", File.ReadAllText(_folder.Paths.CorruptSettingsFile));
        await recovering.SaveAsync(restored with { ClipDurationSeconds = 45 });

        // "[]" parses as JSON but is not a settings object, and the backup is not JSON at all, so
        // both sources fail and defaults are expected.
        File.WriteAllText(_folder.Paths.SettingsFile, "[]");
        File.WriteAllText(_folder.Paths.SettingsBackupFile, "not json");
        using var reset = new JsonSettingsStore(_folder.Paths);
        var defaults = await reset.LoadAsync();

        Assert.Equal(new RecordingSettings().ClipDurationSeconds, defaults.ClipDurationSeconds);
        // Three corrupt copies are expected: one from the first recovery and two from this one.
        // Each unreadable file is kept under its own name.
        Assert.Equal(3, Directory.GetFiles(_folder.Paths.LocalDataRoot, "settings.corrupt*.json").Length);
        await reset.SaveAsync(defaults);
    }

    [Fact]
    public async Task AVersionedSaveEditsTheStoredSettingsAndSkipsWhatIsAlreadySaved()
    {
        using var store = new JsonSettingsStore(_folder.Paths);
        ISettingsStore settings = store;
        await store.SaveAsync(new RecordingSettings { DesktopName = "Couch", ClipDurationSeconds = 90 });

        // The stored value is 90, so the check fails and the edit is applied.
        await settings.SaveVersionedAsync(saved => saved with { ClipDurationSeconds = 45 }, saved => saved.ClipDurationSeconds == 45);
        var written = File.GetLastWriteTimeUtc(_folder.Paths.SettingsFile);
        // The check already holds, so the edit must not run; the throwing edit and the unchanged
        // write time prove that nothing was written.
        await settings.SaveVersionedAsync(_ => throw new InvalidOperationException("nothing to write"), saved => saved.ClipDurationSeconds == 45);

        var loaded = await new JsonSettingsStore(_folder.Paths).LoadAsync();
        Assert.Equal(("Couch", 45), (loaded.DesktopName, loaded.ClipDurationSeconds));
        Assert.Equal(written, File.GetLastWriteTimeUtc(_folder.Paths.SettingsFile));
    }
}
