namespace Flashback.Infrastructure.Media;

/// <summary>
/// A single key press or release from the recorded input timeline.
/// </summary>
internal sealed record InputOverlayEvent(
    string KeyId,
    DateTimeOffset Timestamp,
    bool IsPressed);
