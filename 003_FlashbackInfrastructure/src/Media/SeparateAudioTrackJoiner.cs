/*
 * Joins the audio segments of a plan into one 16-bit PCM WAV track, placing each segment at the
 * frame given by the running sum of the plan's durations. Each audio segment is copied from its
 * file starting at its inpoint, and silence entries and any shortfall are filled with zeros. When
 * a segment follows one that was copied in full, SeparateAudioJoinAligner may move the new
 * inpoint, and a shift beyond DriftLimitMilliseconds is then worked off frame by frame. GetFormat
 * checks that the inputs share one format before writing, and WriteWithReport can route the
 * samples through a denoising stream.
 */
using NAudio.Wave;
using System.Buffers.Binary;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Counts from one WriteSamples run: total frames written, joins moved by the aligner, joins left
/// at their timestamps, and frames dropped or repeated while working off a shift.
/// </summary>
internal sealed record SeparateAudioJoinReport(
    long Frames,
    int AlignedJoins,
    int TimestampJoins,
    long SkippedFrames,
    long RepeatedFrames);

/// <summary>
/// Copies audio in chunks of CopyFrames frames, using one shared buffer per run for both audio and
/// silence.
/// </summary>
internal static class SeparateAudioTrackJoiner
{
    private const int CopyFrames = 16 * 1024;

    // Shifts within this limit are carried over as they are; larger ones
    // are worked off gradually while the segment is copied.
    internal const int DriftLimitMilliseconds = 5;

    public static WaveFormat? GetFormat(IReadOnlyList<SeparateAudioPlanEntry> plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        WaveFormat? format = null;

        // Each file is opened once, even if several entries use it under differently cased paths.
        foreach (string path in plan.Select(entry => entry.Path).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using WaveFileReader reader = new(path);
            WaveFormat current = reader.WaveFormat;

            // Any file that is not 16-bit PCM rejects the whole plan, so callers get null instead
            // of a mixed format.
            if (current.Encoding != WaveFormatEncoding.Pcm || current.BitsPerSample != 16)
            {
                return null;
            }

            if (format is null)
            {
                format = current;
                continue;
            }

            // Bit depth is already fixed at 16, so matching rate and channels means matching frame
            // size.
            if (format.SampleRate != current.SampleRate || format.Channels != current.Channels)
            {
                return null;
            }
        }

        // Null here also means the plan was empty.
        return format;
    }

    public static long EstimateBytes(IReadOnlyList<SeparateAudioPlanEntry> plan, WaveFormat format)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(format);

        TimeSpan duration = TimeSpan.FromTicks(plan.Sum(entry => Math.Max(0, entry.Duration.Ticks)));
        // 44 bytes for a plain WAV header, plus one block of slack to cover rounding up to a whole
        // frame.
        return 44 + (long)Math.Ceiling(duration.TotalSeconds * format.AverageBytesPerSecond) + format.BlockAlign;
    }

    public static long Write(
        IReadOnlyList<SeparateAudioPlanEntry> plan,
        WaveFormat format,
        string outputPath,
        CancellationToken cancellationToken,
        bool alignJoins = true,
        Func<Stream, DenoisingPcmStream?>? clean = null)
    {
        return WriteWithReport(plan, format, outputPath, cancellationToken, alignJoins, clean).Frames;
    }

    internal static SeparateAudioJoinReport WriteWithReport(
        IReadOnlyList<SeparateAudioPlanEntry> plan,
        WaveFormat format,
        string outputPath,
        CancellationToken cancellationToken,
        bool alignJoins = true,
        Func<Stream, DenoisingPcmStream?>? clean = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        using WaveFileWriter output = new(outputPath, format);
        using DenoisingPcmStream? cleanOutput = clean?.Invoke(output);
        using BelowNormalThreadScope _ = BelowNormalThreadScope.Enter(cleanOutput is not null);
        SeparateAudioJoinReport report = WriteSamples(plan, format, cleanOutput ?? (Stream)output, cancellationToken, alignJoins);
        // Complete runs only after every segment was written; an exception skips it and goes
        // straight to disposal.
        cleanOutput?.Complete();
        return report;
    }

    internal static SeparateAudioJoinReport WriteSamples(
        IReadOnlyList<SeparateAudioPlanEntry> plan,
        WaveFormat format,
        Stream output,
        CancellationToken cancellationToken,
        bool alignJoins = true)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(output);

        Stream stream = output;

        int blockAlign = format.BlockAlign;
        byte[] buffer = new byte[CopyFrames * blockAlign];
        // While a large shift is being worked off, one frame is dropped or
        // repeated after every 10 ms of copied audio.
        int searchFrames = Math.Max(1, format.SampleRate / 100);
        // At 48000 Hz this is 240 frames; the floor of 1 keeps very low rates from allowing no
        // drift at all.
        long driftLimitFrames = Math.Max(1L, format.SampleRate * DriftLimitMilliseconds / 1000L);
        long written = 0;
        TimeSpan elapsed = TimeSpan.Zero;
        string? previousPath = null;
        long carryFrames = 0;
        long alignedShift = 0;
        long skippedFrames = 0;
        long repeatedFrames = 0;
        int alignedJoins = 0;
        int timestampJoins = 0;

        foreach (SeparateAudioPlanEntry entry in plan)
        {
            cancellationToken.ThrowIfCancellationRequested();

            elapsed += entry.Duration;
            // Segment ends come from the rounded running total, not from summed per-segment frame
            // counts, so rounding never piles up; for example, three segments of 3333333 ticks at
            // 44100 Hz end at 14700, 29400 and 44100 frames.
            long end = ToFrames(elapsed, format.SampleRate);
            long frames = end - written;

            // A zero or negative duration yields no frames and leaves the join state untouched, so
            // the next segment is still judged against the same previous file.
            if (frames > 0)
            {
                long copied = 0;
                long raw = 0;

                if (!entry.IsSilence)
                {
                    long inpoint = ToFrames(entry.Inpoint, format.SampleRate);

                    // The raw dry recording holds every segment of the
                    // session back to back, so each join can be judged
                    // against what the speaker actually said at that moment.
                    long carried = alignedShift;
                    // A shift the previous segment could not fully work off is handed to the
                    // aligner as carried and then cleared.
                    alignedShift = 0;

                    if (alignJoins && previousPath is not null)
                    {
                        if (SeparateAudioJoinAligner.FindJoinShiftFrames(
                                previousPath, carryFrames, entry.Path, inpoint, carried) is { } shift
                            && inpoint - shift >= 0)
                        {
                            inpoint -= shift;
                            alignedShift = shift;
                            alignedJoins++;
                        }
                        else
                        {
                            timestampJoins++;
                        }
                    }

                    using WaveFileReader reader = new(entry.Path);
                    long readerEnd = reader.Length / blockAlign;

                    // Each raw crossing sample can be repeated or dropped
                    // once, so the carried position stays integer under
                    // injective maps and the replay loses no sample.
                    raw = inpoint;
                    while (copied < frames && raw < readerEnd)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Only shifts above the limit are worked off; smaller ones stay in
                        // alignedShift and pass to the next join.
                        bool aligned = Math.Abs(alignedShift) > driftLimitFrames;
                        int count = (int)Math.Min(
                            Math.Min(CopyFrames, aligned ? searchFrames : long.MaxValue),
                            Math.Min(frames - copied, readerEnd - raw));
                        // The position is set on every pass because a dropped frame moves raw past
                        // where the reader stopped.
                        reader.Position = raw * blockAlign;

                        int read = ReadExactly(reader, buffer, count * blockAlign) / blockAlign;

                        if (read == 0)
                        {
                            break;
                        }

                        stream.Write(buffer, 0, read * blockAlign);
                        copied += read;
                        raw += read;

                        // At 48000 Hz a 300-frame shift loses one frame per 480-frame chunk until
                        // it reaches 240, which takes 60 chunks, or 0.6 s.
                        if (aligned && read == count && copied < frames)
                        {
                            if (alignedShift > 0)
                            {
                                raw++;
                                alignedShift--;
                                skippedFrames++;
                            }
                            else
                            {
                                // Repeating the last frame written lengthens the output by one
                                // frame without advancing the source.
                                stream.Write(buffer, (read - 1) * blockAlign, blockAlign);
                                copied++;
                                alignedShift++;
                                repeatedFrames++;
                            }
                        }
                    }
                }

                // Covers silence entries, an inpoint past the file's end and files shorter than
                // the segment.
                WriteSilence(stream, buffer, frames - copied, blockAlign);

                // A clean resume must carry the same phrase across the pause,
                // gap audio included; a filled-in or aligned join already is it.
                previousPath = !entry.IsSilence && copied == frames ? entry.Path : null;
                // carryFrames is the source frame after the last one copied, where the next join's
                // comparison starts.
                carryFrames = previousPath is null ? 0 : raw;

                if (previousPath is null)
                {
                    alignedShift = 0;
                }

                written = end;
            }
        }

        return new SeparateAudioJoinReport(
            written,
            alignedJoins,
            timestampJoins,
            skippedFrames,
            repeatedFrames);
    }

    /// <summary>
    /// Returns fewer bytes than asked for only when the reader has no more data.
    /// </summary>
    private static int ReadExactly(WaveFileReader reader, byte[] buffer, int count)
    {
        int read = 0;

        while (read < count)
        {
            int step = reader.Read(buffer, read, count - read);

            if (step <= 0)
            {
                break;
            }

            read += step;
        }

        return read;
    }

    private static void WriteSilence(Stream writer, byte[] buffer, long frames, int blockAlign)
    {
        if (frames <= 0)
        {
            return;
        }

        // The shared buffer still holds copied audio, so it is zeroed before being written as
        // silence.
        Array.Clear(buffer);

        while (frames > 0)
        {
            int count = (int)Math.Min(CopyFrames, frames);
            writer.Write(buffer, 0, count * blockAlign);
            frames -= count;
        }
    }

    /// <summary>
    /// Counts the replayed audio's finished sample frames at its rate.
    /// Summing each segment's audio bytes and dividing once floors the
    /// byte total back onto frames and so can silently drop one; counting
    /// first keeps the timeline aligned with the raw recording's samples,
    /// the way the saved-written size aligns with the raw file's.
    /// </summary>
    internal static long CountFrames(IReadOnlyList<SeparateAudioPlanEntry> plan, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // With no negative durations this equals the Frames value WriteSamples reports, since both
        // round the same total with ToFrames.
        return ToFrames(TimeSpan.FromTicks(plan.Sum(entry => entry.Duration.Ticks)), sampleRate);
    }

    internal static byte[] CreateWaveHeader(WaveFormat format, long frames)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentOutOfRangeException.ThrowIfNegative(frames);

        using MemoryStream probe = new();

        // Disposing an empty writer leaves just the header bytes that NAudio writes for this
        // format in the probe.
        using (new WaveFileWriter(probe, format))
        {
        }

        byte[] header = probe.ToArray();
        long dataLength = frames * format.BlockAlign;

        // An odd data size would need a RIFF pad byte that this header does not account for.
        if (dataLength > uint.MaxValue - header.Length || dataLength % 2 != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frames), "The track does not fit in one WAV file.");
        }

        // The RIFF size counts everything after its own 8 bytes; the data size sits in the
        // header's last four bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)(header.Length - 8 + dataLength));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(header.Length - 4), (uint)dataLength);
        return header;
    }

    private static long ToFrames(TimeSpan value, int sampleRate)
    {
        return value <= TimeSpan.Zero
            ? 0
            : (long)(((Int128)value.Ticks * sampleRate + 5_000_000) / 10_000_000);
    }
}
