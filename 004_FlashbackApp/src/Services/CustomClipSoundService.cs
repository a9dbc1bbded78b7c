using Flashback.Infrastructure;

namespace Flashback.App.Services;

/// <summary>
/// Keeps the user's own clip sounds: an imported MP3 is copied into Flashback's sound folder, so the
/// setting never points at a file the user may move or delete, and copies no setting uses are removed.
/// </summary>
public sealed class CustomClipSoundService
{
    /// <summary>
    /// A clip sound is a short cue; larger files are refused.
    /// </summary>
    internal const long MaximumSoundBytes = 5L * 1024 * 1024;

    private readonly string _directory;

    public CustomClipSoundService(ApplicationPaths? paths = null)
    {
        _directory = (paths ?? new ApplicationPaths()).SoundDirectory;
    }

    /// <summary>
    /// Copies the MP3 at <paramref name="sourcePath"/> into the sound folder under a new name and
    /// returns the copy's path. Throws InvalidOperationException for a file that is no MP3 or is too
    /// large.
    /// </summary>
    public async Task<string> ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        var source = new FileInfo(sourcePath);
        if (!source.Exists)
            throw new FileNotFoundException("The sound file was not found.", sourcePath);
        if (source.Length == 0 || source.Length > MaximumSoundBytes)
            throw new InvalidOperationException("A clip sound must be an MP3 of at most 5 MB.");

        Directory.CreateDirectory(_directory);
        var target = Path.Combine(_directory, "custom-" + Guid.NewGuid().ToString("N") + ".mp3");
        await using (var input = source.OpenRead())
        {
            var header = new byte[3];
            await input.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            if (!IsMp3Header(header))
                throw new InvalidOperationException("The file is not an MP3.");
            input.Position = 0;
            try
            {
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                File.Delete(target);
                throw;
            }
        }

        return target;
    }

    /// <summary>
    /// Deletes the sounds in the sound folder other than <paramref name="keep"/>.
    /// </summary>
    public Task DeleteUnusedAsync(IEnumerable<string?> keep, CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            if (!Directory.Exists(_directory))
                return;
            var kept = keep
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetFullPath(path!))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(_directory, "*.mp3"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!kept.Contains(Path.GetFullPath(file)))
                    File.Delete(file);
            }
        }, cancellationToken);

    /// <summary>
    /// An ID3 tag, or an MPEG audio frame sync (eleven set bits).
    /// </summary>
    private static bool IsMp3Header(ReadOnlySpan<byte> header) =>
        header is [(byte)'I', (byte)'D', (byte)'3'] || (header[0] == 0xFF && (header[1] & 0xE0) == 0xE0);
}
