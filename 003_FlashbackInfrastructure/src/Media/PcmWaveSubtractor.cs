using System.Runtime.InteropServices;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Removes excluded app audio from the desktop track: each app's own capture is lined up with the
/// track by their start times and subtracted sample by sample, except where the app played only on
/// another device; then the spans where removal could not be confirmed are silenced.
/// </summary>
internal static class PcmWaveSubtractor
{
    private const int ChunkFrames = 16 * 1024;

    /// <summary>
    /// Rewrites the 16-bit PCM track at <paramref name="path"/>, which began at
    /// <paramref name="startedAt"/>. When <paramref name="mixPath"/> is given, the track as it was
    /// is kept there first. The file is replaced only once the rewrite is complete.
    /// </summary>
    public static PcmWaveSubtractionResult SubtractInPlace(
        string path,
        DateTimeOffset startedAt,
        IReadOnlyList<TimedWaveSource> sources,
        IReadOnlyList<AudioExclusionUnsafeSpan> silencedSpans,
        string? mixPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(silencedSpans);
        if (mixPath is not null)
        {
            File.Copy(path, mixPath, overwrite: true);
        }

        string written = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
            $"{Path.GetFileNameWithoutExtension(path)}.subtract-{Guid.NewGuid():N}.wav");
        var readers = new List<WaveFileReader>();
        long silencedFrames = 0, totalFrames;
        try
        {
            using (var reader = new WaveFileReader(path))
            {
                var format = reader.WaveFormat;
                RequirePcm16(format, path);
                totalFrames = reader.Length / format.BlockAlign;
                var subtractions = new List<(WaveFileReader Reader, long Offset, long Frames, List<(long Start, long End)> Skipped)>();
                foreach (var source in sources)
                {
                    var sourceReader = new WaveFileReader(source.Path);
                    readers.Add(sourceReader);
                    RequirePcm16(sourceReader.WaveFormat, source.Path);
                    if (sourceReader.WaveFormat.SampleRate != format.SampleRate || sourceReader.WaveFormat.Channels != format.Channels)
                    {
                        throw new InvalidDataException(Path.GetFileName(source.Path) + " does not match the desktop track's format.");
                    }

                    subtractions.Add((sourceReader,
                        ToFrame(source.StartedAt, startedAt, format.SampleRate, totalFrames),
                        sourceReader.Length / format.BlockAlign,
                        ToFrameRanges(source.SkippedSpans ?? [], startedAt, format.SampleRate, totalFrames)));
                }

                var silenced = ToFrameRanges(silencedSpans, startedAt, format.SampleRate, totalFrames);
                using var writer = new WaveFileWriter(written, format);
                var chunk = new byte[ChunkFrames * format.BlockAlign];
                var sourceChunk = new byte[chunk.Length];
                for (long first = 0; first < totalFrames; first += ChunkFrames)
                {
                    int frames = (int)Math.Min(ChunkFrames, totalFrames - first);
                    reader.ReadExactly(chunk, 0, frames * format.BlockAlign);
                    var samples = MemoryMarshal.Cast<byte, short>(chunk.AsSpan(0, frames * format.BlockAlign));
                    foreach (var (sourceReader, offset, sourceFrames, skipped) in subtractions)
                    {
                        // Source frame j lines up with track frame j + offset.
                        long from = Math.Max(first, offset), to = Math.Min(first + frames, offset + sourceFrames);
                        if (from >= to) continue;
                        sourceReader.Position = (from - offset) * format.BlockAlign;
                        int count = (int)(to - from);
                        sourceReader.ReadExactly(sourceChunk, 0, count * format.BlockAlign);
                        var sourceSamples = MemoryMarshal.Cast<byte, short>(sourceChunk.AsSpan(0, count * format.BlockAlign));
                        for (int frame = 0; frame < count; frame++)
                        {
                            long trackFrame = from + frame;
                            if (Contains(skipped, trackFrame)) continue;
                            int at = (int)(trackFrame - first) * format.Channels;
                            for (int channel = 0; channel < format.Channels; channel++)
                            {
                                samples[at + channel] = (short)Math.Clamp(
                                    samples[at + channel] - sourceSamples[frame * format.Channels + channel], short.MinValue, short.MaxValue);
                            }
                        }
                    }

                    for (int frame = 0; frame < frames; frame++)
                    {
                        if (!Contains(silenced, first + frame)) continue;
                        samples.Slice(frame * format.Channels, format.Channels).Clear();
                        silencedFrames++;
                    }

                    writer.Write(chunk, 0, frames * format.BlockAlign);
                }
            }

            foreach (var sourceReader in readers) sourceReader.Dispose();
            readers.Clear();
            File.Move(written, path, overwrite: true);
            return new PcmWaveSubtractionResult(silencedFrames, totalFrames);
        }
        catch
        {
            foreach (var sourceReader in readers) sourceReader.Dispose();
            try { File.Delete(written); }
            catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    private static void RequirePcm16(WaveFormat format, string path)
    {
        if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16 || format.Channels <= 0)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is not 16-bit PCM audio.");
        }
    }

    /// <summary>The track frame at <paramref name="time"/>, clamped to the track.</summary>
    private static long ToFrame(DateTimeOffset time, DateTimeOffset startedAt, int sampleRate, long totalFrames)
    {
        double frames = (time.UtcTicks - (double)startedAt.UtcTicks) / TimeSpan.TicksPerSecond * sampleRate;
        return (long)Math.Round(Math.Clamp(frames, -totalFrames, totalFrames));
    }

    private static List<(long Start, long End)> ToFrameRanges(
        IReadOnlyList<AudioExclusionUnsafeSpan> spans, DateTimeOffset startedAt, int sampleRate, long totalFrames) =>
        spans
            .Select(span => (Start: Math.Max(0, ToFrame(span.Start, startedAt, sampleRate, totalFrames)),
                End: Math.Min(totalFrames, ToFrame(span.End, startedAt, sampleRate, totalFrames))))
            .Where(range => range.End > range.Start)
            .ToList();

    private static bool Contains(List<(long Start, long End)> ranges, long frame)
    {
        foreach (var (start, end) in ranges)
        {
            if (frame >= start && frame < end) return true;
        }

        return false;
    }
}
