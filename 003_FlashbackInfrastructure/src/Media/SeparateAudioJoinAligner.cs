/*
 * Estimates how many frames the audio near a join in one 16-bit PCM WAV file must be shifted to
 * line up with the same audio in a second file. FindJoinShiftFrames checks that both formats
 * agree, reads a window around each join and passes the samples to FindShiftFrames. That method
 * walks probe positions outward from the join in 64-frame steps, skips quiet or flat blocks, and
 * asks FindUniqueShift for the shift nearest the expected one where a 256-frame block matches but
 * neither one-frame neighbour does. Silence everywhere yields the expected shift, and a failed
 * comparison yields null.
 */
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

internal static class SeparateAudioJoinAligner
{
    internal const int MaximumShiftMilliseconds = 15;
    internal const int MatchFrames = 256;
    internal const int ProbeBeforeMilliseconds = 150;
    internal const int ProbeAfterMilliseconds = 100;

    private const int ProbeStepFrames = 64;
    private const int ToleranceLsb = 4;
    private const int OutlierToleranceLsb = 12;
    private const int MaximumOutliers = 2;
    private const int QuietLsb = 64;
    private const int MinimumDetailLsb = 16;

    public static long? FindJoinShiftFrames(string previousPath, long previousJoinFrame, string nextPath,
        long nextJoinFrame, long expectedShiftFrames = 0)
    {
        try
        {
            using var previous = new WaveFileReader(previousPath);
            using var next = new WaveFileReader(nextPath);
            WaveFormat format = previous.WaveFormat;
            if (format.Encoding != WaveFormatEncoding.Pcm || format.BitsPerSample != 16
                || next.WaveFormat.Encoding != WaveFormatEncoding.Pcm || next.WaveFormat.BitsPerSample != 16
                || format.SampleRate != next.WaveFormat.SampleRate
                || format.Channels != next.WaveFormat.Channels)
            {
                return null;
            }

            int sampleRate = format.SampleRate;
            // At 48000 Hz this gives 720 frames of search range, 7200 frames before the join and
            // 4800 after.
            long maximumShift = sampleRate * (long)MaximumShiftMilliseconds / 1000;
            long probeBefore = sampleRate * (long)ProbeBeforeMilliseconds / 1000;
            long probeAfter = sampleRate * (long)ProbeAfterMilliseconds / 1000;
            // The window in the first file is widened by the whole search range around the
            // expected shift, and the extra frame leaves room for the one-frame neighbour checks.
            long minimumExpectedShift = expectedShiftFrames - maximumShift - 1;
            long maximumExpectedShift = expectedShiftFrames + maximumShift + 1;
            long readStart = Math.Max(0, previousJoinFrame - probeBefore + minimumExpectedShift);
            long readEnd = previousJoinFrame + probeAfter + maximumExpectedShift + MatchFrames;
            long nextReadStart = Math.Max(0, nextJoinFrame - probeBefore);
            if (readEnd <= readStart)
                return null;

            short[] previousSamples = ReadFrames(previous, readStart, readEnd - readStart);
            short[] nextSamples = ReadFrames(next, nextReadStart,
                nextJoinFrame + probeAfter + MatchFrames - nextReadStart);
            // Join positions are rebased so they count from the start of each buffer read.
            return FindShiftFrames(
                previousSamples, previousJoinFrame - readStart, nextSamples,
                nextJoinFrame - nextReadStart, sampleRate, format.Channels, expectedShiftFrames);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    internal static long? FindShiftFrames(short[] previous, long previousJoinFrame, short[] next,
        long nextJoinFrame, int sampleRate, int channels, long expectedShiftFrames = 0)
    {
        long maximumShift = sampleRate * (long)MaximumShiftMilliseconds / 1000;
        long probeBefore = sampleRate * (long)ProbeBeforeMilliseconds / 1000;
        long probeAfter = sampleRate * (long)ProbeAfterMilliseconds / 1000;
        int ignoredDistinctiveMatches = 0;
        // Offsets go 0, 64, 128 and so on, trying the positive side before the negative one.
        for (long nextOffset = 0; nextOffset <= Math.Max(probeBefore, probeAfter); nextOffset += ProbeStepFrames)
        {
            foreach (long sign in nextOffset == 0 ? new[] { 1L } : new[] { 1L, -1L })
            {
                long signedOffset = sign * nextOffset;
                // Each side stops at its own limit, so only positive offsets reach past 4800
                // frames up to 7200 at 48000 Hz.
                if (signedOffset > 0 && signedOffset > probeAfter ||
                    signedOffset < 0 && -signedOffset > probeBefore)
                {
                    continue;
                }

                long nextStart = nextJoinFrame + signedOffset;
                if (nextStart < 0 || (nextStart + MatchFrames) * channels > next.Length
                    || !IsDistinctive(next, nextStart, channels))
                {
                    continue;
                }

                // The same signed offset is applied to the first buffer, so the shift stays
                // relative to the two join points.
                long? shift = FindUniqueShift(
                    previous, previousJoinFrame + signedOffset, next, nextStart, channels, expectedShiftFrames,
                    maximumShift);
                if (shift is not null)
                    return shift;
                ignoredDistinctiveMatches++;
            }
        }

        // A distinctive block that never matched uniquely makes the result null, while finding no
        // distinctive block at all falls back to the expected shift.
        return ignoredDistinctiveMatches > 0 ? null : expectedShiftFrames;
    }

    private static long? FindUniqueShift(short[] previous, long previousStart, short[] next, long nextStart,
        int channels, long expectedShift, long maximumShift)
    {
        for (long delta = 0; delta <= maximumShift; delta++)
        {
            // Candidates are tried as expected, expected+1, expected-1, expected+2 and so on, so
            // the first hit is the closest one.
            foreach (long shift in delta == 0 ? new[] { expectedShift } : new[] { expectedShift + delta, expectedShift - delta })
            {
                long previousAt = previousStart + shift;
                if (!Matches(previous, previousAt, next, nextStart, channels))
                    continue;
                // A match that also holds one frame earlier or later is ambiguous and is rejected.
                if (!Matches(previous, previousAt - 1, next, nextStart, channels)
                    && !Matches(previous, previousAt + 1, next, nextStart, channels))
                    return shift;
            }
        }

        return null;
    }

    /// <summary>
    /// A block counts as distinctive when its peak is at least 64 and some sample differs from the
    /// same channel one frame earlier by at least 16.
    /// </summary>
    private static bool IsDistinctive(short[] samples, long startFrame, int channels)
    {
        long startSample = startFrame * channels;
        int sampleCount = MatchFrames * channels;
        int peak = 0;
        int maximumStep = 0;
        for (long index = startSample; index < startSample + sampleCount; index++)
        {
            peak = Math.Max(peak, Math.Abs((int)samples[index]));
            if (index >= startSample + channels)
                maximumStep = Math.Max(maximumStep, Math.Abs(samples[index] - samples[index - channels]));
        }

        return peak >= QuietLsb && maximumStep >= MinimumDetailLsb;
    }

    private static short[] ReadFrames(WaveFileReader reader, long firstFrame, long frameCount)
    {
        int blockAlign = reader.WaveFormat.BlockAlign;
        // This is the total number of whole frames in the file.
        long frameStart = reader.Length / blockAlign;
        // An out-of-range request yields an empty buffer, so Matches and IsDistinctive callers see
        // no usable block.
        if (firstFrame < 0 || firstFrame >= frameStart || frameCount <= 0)
            return [];
        int count = (int)Math.Min(frameCount, frameStart - firstFrame);
        reader.Position = firstFrame * blockAlign;
        byte[] bytes = new byte[count * blockAlign];
        int offset = 0;
        // Read may return fewer bytes than asked, so reading repeats until the buffer fills or the
        // stream ends.
        while (offset < bytes.Length)
        {
            int read = reader.Read(bytes, offset, bytes.Length - offset);
            if (read <= 0)
                break;
            offset += read;
        }

        // A short read is cut down to whole 16-bit samples.
        var samples = new short[offset / sizeof(short)];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * sizeof(short));
        return samples;
    }

    private static bool Matches(short[] previous, long previousStartFrame, short[] next,
        long nextStartFrame, int channels)
    {
        long previousStart = previousStartFrame * channels;
        long nextStart = nextStartFrame * channels;
        int sampleCount = MatchFrames * channels;
        // Blocks that fall outside either buffer never match.
        if (previousStart < 0 || nextStart < 0 || previousStart + sampleCount > previous.Length
            || nextStart + sampleCount > next.Length)
            return false;

        int outliers = 0;
        for (int index = 0; index < sampleCount; index++)
        {
            int difference = Math.Abs(previous[previousStart + index] - next[nextStart + index]);
            if (difference <= ToleranceLsb)
                continue;
            // Differences up to 4 pass freely, up to 12 are allowed for at most 2 samples, and
            // anything larger fails the match.
            if (difference <= OutlierToleranceLsb && ++outliers <= MaximumOutliers)
                continue;
            return false;
        }

        return true;
    }
}
