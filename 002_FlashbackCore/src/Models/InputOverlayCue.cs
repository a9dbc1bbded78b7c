namespace Flashback.Core.Models;

/// <summary>
/// One key press or release in the input-overlay timeline, stored with short
/// JSON property names to keep it compact.
/// </summary>
public sealed record InputOverlayCue(
    [property: System.Text.Json.Serialization.JsonPropertyName("k")] string KeyId,
    [property: System.Text.Json.Serialization.JsonPropertyName("t")] int Milliseconds,
    [property: System.Text.Json.Serialization.JsonPropertyName("d")] bool IsPressed);
