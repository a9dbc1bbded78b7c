/*
 * Importing an MP3 copies it into the sound directory. A file under an .mp3 name whose bytes are
 * the letter "a" is refused with InvalidOperationException, so the extension alone does not pass.
 * DeleteUnusedAsync then removes every copy missing from the list it is given.
 */
using Flashback.App.Services;
using Flashback.Tests.Infrastructure;

namespace Flashback.Tests.App;

/// <summary>A custom clip sound is copied in when it is an MP3, and copies no setting uses are removed.</summary>
public sealed class CustomClipSoundServiceTests
{
    [Fact]
    public async Task AnMp3IsCopiedInAndUnusedCopiesAreRemoved()
    {
        using var folder = new TempFolder();
        var service = new CustomClipSoundService(folder.Paths);
        // Same size as the refused file; only the fill byte differs between them.
        var mp3 = folder.WriteCapture("cue.mp3", 64, fill: 0xFF);
        var text = folder.WriteCapture("notes.mp3", 64, fill: (byte)'a');

        var first = await service.ImportAsync(mp3);
        var second = await service.ImportAsync(mp3);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportAsync(text));

        Assert.StartsWith(folder.Paths.SoundDirectory, first);
        Assert.Equal(File.ReadAllBytes(mp3), File.ReadAllBytes(second));
        // The null entry in the used list is accepted; afterwards only second remains in the sound
        // directory.
        await service.DeleteUnusedAsync([second, null]);
        Assert.Equal([second], Directory.GetFiles(folder.Paths.SoundDirectory));
    }
}
