using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

public sealed partial class MainWindowViewModel
{
    /// <summary>Raised with the replay a spoken "upload that" saved, for the Cloud upload queue.</summary>
    internal event Action<ClipItem>? VoiceUploadRequested;

    private async Task SaveReplayForVoiceUploadAsync()
    {
        var result = await SaveReplayAsync();
        if (result is { Success: true, Clip: { } clip } && !_disposed)
        {
            VoiceUploadRequested?.Invoke(clip);
        }
    }
}
