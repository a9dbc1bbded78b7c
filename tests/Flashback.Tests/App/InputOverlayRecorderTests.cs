/*
 * A test feeds timed key presses and releases into the recorder, then cuts a five-second track
 * starting at Start. It checks which events fall inside the track, their millisecond offsets from
 * the start, and that no track is made when the overlay is off.
 */
using Flashback.App.Services;
using Flashback.Core.Models;

namespace Flashback.Tests.App;

public class InputOverlayRecorderTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SavedClipGetsThePressesWithinItMeasuredFromItsStart()
    {
        using var inputs = new InputOverlayRecorder();
        inputs.Start(TimeSpan.FromMinutes(1));
        // Pressed two seconds before the clip, yet it appears at 0 ms pressed: a key still held at
        // the start is carried in at offset zero.
        inputs.Record("A", true, Start.AddSeconds(-2));
        inputs.Record("W", true, Start.AddSeconds(1));
        // A second press of the already held W does not appear in the track.
        inputs.Record("W", true, Start.AddSeconds(1.2));
        inputs.Record("W", false, Start.AddSeconds(2));
        // At nine seconds this falls after the five-second clip and is left out.
        inputs.Record("M1", true, Start.AddSeconds(9));
        var settings = new RecordingSettings { InputOverlayEnabled = true, InputOverlayShowClicksPerSecond = false };

        // Offsets count from Start: W pressed at 1 s becomes 1000, released at 2 s becomes 2000.
        var track = inputs.CreateTrack(settings, Start, TimeSpan.FromSeconds(5))!;

        Assert.Equal([("A", 0, true), ("W", 1000, true), ("W", 2000, false)],
            track.Events!.Select(cue => (cue.KeyId, cue.Milliseconds, cue.IsPressed)));
        Assert.Equal(5000, track.DurationMilliseconds);
        Assert.Equal(settings.InputOverlayKeys, track.Keys);
        Assert.True(track.IsUsable);
        // With the overlay disabled, CreateTrack returns null rather than an empty track.
        Assert.Null(inputs.CreateTrack(settings with { InputOverlayEnabled = false }, Start, TimeSpan.FromSeconds(5)));
    }
}
