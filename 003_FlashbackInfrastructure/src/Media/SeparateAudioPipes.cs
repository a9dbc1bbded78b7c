/*
 * Describes one audio track fed to FFmpeg through a Windows named pipe, building the pipe path
 * from its name and computing the frame count from its plan once at construction.
 * MuxerInputClosedException wraps the error seen when FFmpeg stops reading.
 */
using System.IO.Pipes;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

internal sealed record PipedAudioTrack(string Track, string PipeName,
    IReadOnlyList<SeparateAudioPlanEntry> Plan, WaveFormat Format)
{
    public const string SystemTrack = "system";
    public const string MicrophoneTrack = "microphone";
    public const string MixSystemTrack = "mix-system";

    public string InputPath => $@"\\.\pipe\{PipeName}";
    public long Frames { get; } = SeparateAudioTrackJoiner.CountFrames(Plan, Format.SampleRate);

    /// <summary>
    /// Single throws unless exactly one track has the given name.
    /// </summary>
    public static string InputPathOf(IReadOnlyList<PipedAudioTrack> tracks, string track) =>
        tracks.Single(item => item.Track == track).InputPath;
}

internal sealed class MuxerInputClosedException(Exception innerException)
    : Exception("FFmpeg stopped reading the track.", innerException);
