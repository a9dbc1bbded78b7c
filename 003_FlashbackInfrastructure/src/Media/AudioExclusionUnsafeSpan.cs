namespace Flashback.Infrastructure.Media;

/// <summary>
/// One span during which the audio exclusion could not be guaranteed.
/// </summary>
/// <param name="Start">The start of the span.</param>
/// <param name="End">The end of the span.</param>
internal readonly record struct AudioExclusionUnsafeSpan(DateTimeOffset Start, DateTimeOffset End);
