using static System.Environment;

namespace Flashback.Infrastructure;

/// <summary>Flashback's disk roots: resolved once at startup.</summary>
public sealed class ApplicationPaths
{
    /// <summary>
    /// Test-only seam: when set, every <c>new ApplicationPaths(null, null)</c> resolves to this root pair
    /// instead of touching real user-profile state. Production never sets it.
    /// </summary>
    internal static (string LocalDataRoot, string VideoRoot)? DefaultRootsOverride { get; set; }

    /// <param name="localDataRoot">Local AppData base. <c>%LOCALAPPDATA%\Flashback\...</c> in production, a temp folder in tests. Falls back to the seam override, then to the real local AppData default</param>
    /// <param name="videoRoot">Where autosaves land (<c>&lt;videoRoot&gt;\Flashback</c>, <c>settings.ClipDirectory</c>). Falls back to the seam override, then to <c>MyVideos</c>/<c>Videos</c></param>
    public ApplicationPaths(string? localDataRoot = null, string? videoRoot = null)
    {
        // Explicit arguments win over the test override, so a caller-passed root is never replaced
        // by the seam values.
        localDataRoot ??= DefaultRootsOverride?.LocalDataRoot;
        videoRoot ??= DefaultRootsOverride?.VideoRoot;
        LocalDataRoot = localDataRoot
            ?? Path.Combine(GetFolderPath(SpecialFolder.LocalApplicationData), "Flashback");
        DefaultClipDirectory = videoRoot
            ?? Path.Combine(ResolveDefaultVideoRoot(GetFolderPath), "Flashback");
        // Caller-supplied roots mean a test; staging must not collide with real-user durable work.
        TemporaryWorkDirectory = localDataRoot is null
            ? Path.Combine(Path.GetTempPath(), "Flashback")
            : Path.Combine(localDataRoot, "Temp");
    }

    /// <summary>
    /// Default video root resolution, Known Folders first: <c>MyVideos</c> (respects the user's Videos
    /// folder relocation, including redirected/shared accounts), then <c>UserProfile\Videos</c> as the
    /// degraded fallback, and only then the raw <c>MyVideos</c> string for <see cref="TryEnsureClipDirectory"/>.
    /// Pure and injectable so the degraded cases (relocated and hollow folders) stay tested offline.
    /// </summary>
    internal static string ResolveDefaultVideoRoot(Func<SpecialFolder, SpecialFolderOption, string> getFolderPath)
    {
        var myVideos = getFolderPath(SpecialFolder.MyVideos, SpecialFolderOption.DoNotVerify);
        // DoNotVerify can return an empty or relative path when the folder is redirected or
        // missing; only an absolute path is taken as is.
        if (!string.IsNullOrWhiteSpace(myVideos) && Path.IsPathFullyQualified(myVideos)) return myVideos;
        var userProfile = getFolderPath(SpecialFolder.UserProfile, SpecialFolderOption.DoNotVerify);
        // If neither folder resolves to an absolute path, the raw MyVideos value is returned even
        // when empty or relative, and TryEnsureClipDirectory then reports whether it can be
        // created.
        return !string.IsNullOrWhiteSpace(userProfile) && Path.IsPathFullyQualified(userProfile)
            ? Path.Combine(userProfile, "Videos")
            : myVideos;
    }

    /// <summary>%LOCALAPPDATA%\Flashback</summary>
    public string LocalDataRoot { get; }

    /// <summary>Default destination for logged and auto-saved video clips</summary>
    public string DefaultClipDirectory { get; }

    /// <summary>
    /// Automatic cleanup may delete only entire Flashback-owned staging catalogs from this folder.
    /// Public clip playback source is not a valid deletion target.
    /// </summary>
    public string TemporaryWorkDirectory { get; }

    public string BufferDirectory => Path.Combine(LocalDataRoot, "Buffer");
    public string ClipMetadataDirectory => Path.Combine(LocalDataRoot, "ClipMetadata");
    public string LogDirectory => Path.Combine(LocalDataRoot, "Logs");
    public string SoundDirectory => Path.Combine(LocalDataRoot, "Sounds");
    /// <summary>
    /// The Cloud folder is not created by EnsureAppDataCreated; whatever writes these cloud files
    /// must create it first.
    /// </summary>
    public string CloudDirectory => Path.Combine(LocalDataRoot, "Cloud");
    /// <summary>
    /// All paths below are derived on each read from the fixed roots, so they never change after
    /// construction.
    /// </summary>
    public string CloudCacheDirectory => Path.Combine(CloudDirectory, "Cache");
    public string CloudSessionFile => Path.Combine(CloudDirectory, "session.dat");
    public string CloudPendingRevocationFile => Path.Combine(CloudDirectory, "pending-revocation.dat");
    public string CloudQueueFile => Path.Combine(CloudDirectory, "upload-queue.json");
    public string CloudUploadQueueFile => Path.Combine(CloudDirectory, "upload-queue-auto.json");
    public string CloudFeaturesFile => Path.Combine(CloudDirectory, "features.json");
    public string SettingsFile => Path.Combine(LocalDataRoot, "settings.json");
    public string SettingsBackupFile => Path.Combine(LocalDataRoot, "settings.backup.json");
    public string SettingsSchema21File => Path.Combine(LocalDataRoot, "settings.schema21.json");
    public string CorruptSettingsFile => Path.Combine(LocalDataRoot, "settings.corrupt.json");
    public string TelemetryIdentityFile => Path.Combine(LocalDataRoot, "telemetry-identity");
    public string StartupTurnedOffNoticeFile => Path.Combine(LocalDataRoot, "startup-turned-off.notice");

    /// <summary>Creates every directory this installation reads or writes. Throws on failure.</summary>
    public void EnsureCreated(string? clipDirectory = null)
    {
        EnsureAppDataCreated();
        // A null clip directory uses the default; unlike TryEnsureClipDirectory, a whitespace
        // string is passed through and may throw.
        Directory.CreateDirectory(clipDirectory ?? DefaultClipDirectory);
    }

    /// <summary>App-owned state only; user-configurable clip storage has its own bounded fallback path.</summary>
    public void EnsureAppDataCreated()
    {
        // CreateDirectory creates missing parents and does nothing for existing folders, so
        // repeated startups are harmless; the root comes first only for readability.
        Directory.CreateDirectory(LocalDataRoot);
        Directory.CreateDirectory(BufferDirectory);
        Directory.CreateDirectory(ClipMetadataDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(SoundDirectory);
    }

    /// <summary>
    /// Creates the clip folder without propagating filesystem failures, for fallback probing:
    /// a hollow/misconfigured default (e.g. a hollow folder redirect that fails on creation)
    /// returns false so the caller can move on to the next target instead of crashing.
    /// </summary>
    public bool TryEnsureClipDirectory(string clipDirectory)
    {
        try
        {
            // A null, empty or whitespace path falls back to DefaultClipDirectory, so a blank
            // setting still probes the default folder.
            Directory.CreateDirectory(string.IsNullOrWhiteSpace(clipDirectory) ? DefaultClipDirectory : clipDirectory);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Only these filesystem and path failures count as a failed probe; any other exception
            // still propagates to the caller.
            return false;
        }
    }
}
