using Flashback.Core.Services;

namespace Flashback.App.Windows;

/// <summary>Reads whether a game fills a display, which holds an automatic install back.</summary>
internal sealed class GameUpdateEnvironmentProbe(IActiveGameDetector detector) : IUpdateEnvironmentProbe
{
    public UpdateEnvironment Read(IReadOnlyList<GameDetectionHint> hints) =>
        new(detector.DetectActiveGameOnAnyDisplay(hints) is not null);
}
