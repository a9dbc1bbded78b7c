/*
 * Reads an MP4 movie box and derives the video track's duration, the movie duration and,
 * optionally, one presentation offset and keyframe flag per video sample. Parse walks the
 * top-level boxes through Av1StreamGeometry and rejects layouts it does not handle: udta or mvex
 * boxes, non-video tracks with edit lists, and video edit lists other than one plain entry. It
 * passes the first video track's sample table to ReadVideoTrack. ReadVideoTrack sums the stts
 * runs, and ReadFrames merges decode times with ctts offsets and stss keyframes, shifting all
 * times so the earliest is zero. Any failed check returns null rather than a partial index.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Flashback.Core;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Frames holds one entry per sample in decode order. StartsAtZero is true only when the earliest
/// presentation time was already zero before the shift. MovieDuration comes from mvhd,
/// VideoDuration from the video track.
/// </summary>
internal sealed record Mp4VideoIndex(TimeSpan VideoDuration,
    TimeSpan MovieDuration,
    IReadOnlyList<FfmpegClipExporter.VideoPacketOffset> Frames,
    bool StartsAtZero = false)
{
    /// <summary>Largest trustable per-track sample count (~four days at 60Hz), so tables beyond it fall back instead of exhausting memory.</summary>
    private const long MaximumSamples = 20_736_000;

    /// <summary>Rebases edited media time to public presentation time.</summary>
    public static Mp4VideoIndex? TryRead(string path, bool includeFrames = true)
    {
        byte[]? movie = Av1StreamGeometry.ReadMp4Movie(path);
        return movie is null ? null : Parse(movie, includeFrames);
    }

    /// <summary>
    /// Reads only mvhd and skips track parsing, so it can return a duration for files that Parse
    /// rejects.
    /// </summary>
    public static TimeSpan? TryReadMovieDuration(string path)
    {
        byte[]? movie = Av1StreamGeometry.ReadMp4Movie(path);
        return movie is null ? null : ReadMovieDuration(movie, Av1StreamGeometry.ReadBoxes(movie));
    }

    internal static Mp4VideoIndex? Parse(ReadOnlySpan<byte> movie,
        bool includeFrames = true)
    {
        var movieBoxes = Av1StreamGeometry.ReadBoxes(movie);
        // mvex marks a fragmented movie, whose samples are not in these tables.
        if (movieBoxes.Any(box => box.Type is "udta" or "mvex"))
            return null;
        TimeSpan? movieDuration = ReadMovieDuration(movie, movieBoxes);
        Mp4VideoIndex? saved = null;
        // Set by any non-video track. Such tracks have no edit list and so play from zero, so the
        // frame index is kept only if the video also starts at zero.
        bool needsEditList = false;
        foreach (var entry in movieBoxes)
        {
            if (entry.Type != "trak")
                continue;
            var track = movie.Slice(entry.Body.Start, entry.Body.Length);
            var mediaBox = Av1StreamGeometry.FindBox(track, "mdia");
            if (mediaBox is null)
                return null;
            var media = track.Slice(mediaBox.Value.Start, mediaBox.Value.Length);
            var handler = Av1StreamGeometry.FindBox(media, "hdlr");
            var mediaHeader = Av1StreamGeometry.FindBox(media, "mdhd");
            if (handler is null || handler.Value.Length < 12 || mediaHeader is null
                || ReadMediaHeader(media.Slice(mediaHeader.Value.Start, mediaHeader.Value.Length)) is not { } header)
                return null;
            // The handler type follows 4 bytes of version/flags and 4 bytes of pre_defined, so it
            // sits at offset 8. The length check above keeps this slice in range.
            bool video = media.Slice(handler.Value.Start + 8, 4).SequenceEqual("vide"u8);
            if (!video)
            {
                if (Av1StreamGeometry.FindBox(track, "edts") is not null)
                    return null;
                needsEditList = true;
                continue;
            }
            // Only the first video track is indexed; later video tracks are skipped without
            // checks.
            if (saved is not null)
                continue;
            if (Av1StreamGeometry.FindBox(track, "edts") is { } editList
                && !IsPlainEditList(track.Slice(editList.Start, editList.Length)))
                return null;
            if (Av1StreamGeometry.FindBox(media, "minf") is not { } information
                || Av1StreamGeometry.FindBox(
                    media.Slice(information.Start, information.Length),
                    "stbl") is not { } sampleTable)
                return null;
            saved = ReadVideoTrack(
                media.Slice(information.Start, information.Length)
                    .Slice(sampleTable.Start, sampleTable.Length),
                header,
                includeFrames);
            if (saved is null)
                return null;
        }
        // With includeFrames false, StartsAtZero stays false, so the needsEditList test must not
        // apply there.
        if (saved is null || movieDuration is null || (includeFrames && needsEditList && !saved.StartsAtZero))
            return null;
        // ReadVideoTrack leaves MovieDuration at zero; it is filled here from mvhd.
        return saved with { MovieDuration = movieDuration.Value };
    }

    private static TimeSpan? ReadMovieDuration(ReadOnlySpan<byte> movie,
        List<(string Type, (int Start, int Length) Body)> boxes)
    {
        foreach (var entry in boxes)
        {
            if (entry.Type != "mvhd")
                continue;
            // Only the first mvhd counts; a zero duration gives null rather than a zero TimeSpan.
            return ReadMediaHeader(movie.Slice(entry.Body.Start, entry.Body.Length)) is var header
                && header is not null && header.Value.Duration > 0
                ? ToTime(header.Value.Duration, header.Value.Timescale)
                : null;
        }
        return null;
    }

    /// <summary>
    /// mvhd and mdhd share this prefix. After 4 bytes of version/flags, version 0 holds two 32-bit
    /// times, then timescale at 12 and duration at 16. Version 1 uses 64-bit times, so timescale
    /// sits at 20 and a 64-bit duration at 24.
    /// </summary>
    private static (uint Timescale, long Duration)? ReadMediaHeader(ReadOnlySpan<byte> body)
    {
        if (body.Length < 24)
            return null;

        uint timescale;
        ulong duration;
        if (body[0] == 1)
        {
            if (body.Length < 36)
                return null;
            timescale = BinaryPrimitives.ReadUInt32BigEndian(body[20..]);
            duration = BinaryPrimitives.ReadUInt64BigEndian(body[24..]);
        }
        else if (body[0] == 0)
        {
            timescale = BinaryPrimitives.ReadUInt32BigEndian(body[12..]);
            duration = BinaryPrimitives.ReadUInt32BigEndian(body[16..]);
        }
        else
            return null;
        // A zero timescale is refused so that ToTime never divides by zero.
        return timescale != 0 && duration <= long.MaxValue ? (timescale, (long)duration) : null;
    }

    /// <summary>
    /// Accepts exactly one entry with media_time 0 and rate 1.0, which is 65536 in 16.16 fixed
    /// point; the segment duration is ignored. The entry starts at 8, so media_time is at 16 and
    /// rate at 24 in version 1, or at 12 and 16 in version 0. A version above 1 is read with
    /// version-0 offsets but still rejected at the end.
    /// </summary>
    private static bool IsPlainEditList(ReadOnlySpan<byte> edits)
    {
        if (Av1StreamGeometry.FindBox(edits, "elst") is not { } box || box.Length < 8)
            return false;
        var data = edits.Slice(box.Start, box.Length);
        byte version = data[0];
        if (BinaryPrimitives.ReadUInt32BigEndian(data[4..]) != 1
            || data.Length < (version == 1 ? 28 : 20))
            return false;

        long mediaTime = version == 1
            ? BinaryPrimitives.ReadInt64BigEndian(data[16..])
            : BinaryPrimitives.ReadInt32BigEndian(data[12..]);
        int mediaRate = BinaryPrimitives.ReadInt32BigEndian(data[(version == 1 ? 24 : 16)..]);
        return version <= 1 && mediaTime == 0 && mediaRate == 1 << 16;
    }

    private static Mp4VideoIndex? ReadVideoTrack(ReadOnlySpan<byte> sampleTable,
        (uint Timescale, long Duration) header,
        bool includeFrames)
    {
        // stts has 8 header bytes, then entries of 8 bytes each: a sample count and a delta.
        if (Av1StreamGeometry.FindBox(sampleTable, "stts") is not { Length: >= 8 } timeToSample)
            return null;
        var deltas = sampleTable.Slice(timeToSample.Start, timeToSample.Length);
        uint deltaEntries = BinaryPrimitives.ReadUInt32BigEndian(deltas[4..]);
        // The size is computed in long so that a huge entry count cannot wrap the comparison.
        if (deltaEntries == 0 || deltas.Length - 8 < deltaEntries * 8L)
            return null;

        long samples = 0, units = 0;
        for (int index = 0; index < deltaEntries; index++)
        {
            uint count = BinaryPrimitives.ReadUInt32BigEndian(deltas[(8 + index * 8)..]);
            uint delta = BinaryPrimitives.ReadUInt32BigEndian(deltas[(12 + index * 8)..]);
            samples += count;
            units = units + (long)count * delta;
            // A negative running total rejects a sum that wrapped past long.MaxValue.
            if (samples > MaximumSamples || units < 0)
                return null;
        }
        // A nonzero mdhd duration caps the summed deltas. Example: 300 samples of 3000 units is
        // 900000 units; a header of 891000 at timescale 90000 gives 9.9 s.
        long videoUnits = header.Duration > 0 ? Math.Min(header.Duration, units) : units;
        if (samples == 0 || videoUnits <= 0)
            return null;

        var duration = ToTime(videoUnits, header.Timescale);
        if (!includeFrames)
            return new(duration, TimeSpan.Zero, Array.Empty<FfmpegClipExporter.VideoPacketOffset>());
        var frames = ReadFrames(sampleTable, deltas, deltaEntries, samples, header.Timescale, out bool firstIsZero);
        return frames is null ? null : new(duration, TimeSpan.Zero, frames, firstIsZero);
    }

    private static FfmpegClipExporter.VideoPacketOffset[]? ReadFrames(ReadOnlySpan<byte> sampleTable,
        ReadOnlySpan<byte> deltas,
        uint deltaEntries,
        long samples,
        uint timescale,
        out bool startsAtZero)
    {
        var composition = ReadCompositionOffsets(sampleTable, samples);
        if (composition.Failed)
        {
            startsAtZero = false;
            return null;
        }
        ReadOnlySpan<byte> synchronization = default;
        uint synchronizationCount = 0;
        if (Av1StreamGeometry.FindBox(sampleTable, "stss") is { } syncBox)
        {
            if (syncBox.Length < 8)
            {
                startsAtZero = false;
                return null;
            }
            synchronization = sampleTable.Slice(syncBox.Start, syncBox.Length);
            synchronizationCount = BinaryPrimitives.ReadUInt32BigEndian(synchronization[4..]);
            if (synchronizationCount == 0 || synchronization.Length - 8 < synchronizationCount * 4L)
            {
                startsAtZero = false;
                return null;
            }
        }
        // Holds each sample's presentation time (decode time plus composition offset), indexed in
        // decode order.
        var decode = new long[samples];
        var sync = new bool[samples];
        long time = 0, index = 0, minimum = long.MaxValue;
        int nextSync = 0;
        for (int run = 0; run < deltaEntries; run++)
        {
            uint count = BinaryPrimitives.ReadUInt32BigEndian(deltas[(8 + run * 8)..]);
            uint delta = BinaryPrimitives.ReadUInt32BigEndian(deltas[(12 + run * 8)..]);
            for (uint sample = 0; sample < count; sample++)
            {
                long presentation = time + composition.Next();
                minimum = Math.Min(minimum, presentation);
                bool keyframe = synchronizationCount == 0;
                // stss lists 1-based sample numbers in ascending order and is matched with a
                // single cursor. An entry that is out of order or past the last sample is never
                // reached, and the check after the loop rejects the table.
                if (synchronizationCount > 0 && nextSync < synchronizationCount
                    && BinaryPrimitives.ReadUInt32BigEndian(synchronization[(8 + nextSync * 4)..]) == index + 1)
                {
                    keyframe = true;
                    nextSync++;
                }
                decode[index] = presentation;
                sync[index] = keyframe;
                time = time + delta;
                index++;
            }
        }
        if (synchronizationCount > 0 && nextSync != synchronizationCount)
        {
            startsAtZero = false;
            return null;
        }

        // Example: if the smallest presentation time is 1000 units, every frame is shifted back by
        // 1000 and StartsAtZero is false.
        startsAtZero = minimum == 0;
        var frames = new FfmpegClipExporter.VideoPacketOffset[samples];
        for (int frame = 0; frame < frames.Length; frame++)
            frames[frame] = new(ToTime(decode[frame] - minimum, timescale), sync[frame]);
        return frames;
    }

    private static CompositionOffsets ReadCompositionOffsets(
        ReadOnlySpan<byte> sampleTable,
        long samples)
    {
        // Without ctts, Runs stays null and Next returns 0 for every sample.
        if (Av1StreamGeometry.FindBox(sampleTable, "ctts") is null)
            return default;

        // A ctts box that exists but is too short fails, instead of being treated as absent.
        if (Av1StreamGeometry.FindBox(sampleTable, "ctts") is not { Length: >= 8 } box)
            return new CompositionOffsets { Failed = true };
        var offsets = sampleTable.Slice(box.Start, box.Length);
        uint offsetEntries = BinaryPrimitives.ReadUInt32BigEndian(offsets[4..]);
        if (offsets.Length - 8 < offsetEntries * 8L)
            return new CompositionOffsets { Failed = true };

        var offsetRuns = new (uint Count, int Difference)[(int)offsetEntries];
        long countedSamples = 0;
        for (int run = 0; run < offsetEntries; run++)
        {
            uint count = BinaryPrimitives.ReadUInt32BigEndian(offsets[(8 + run * 8)..]);
            int difference = BinaryPrimitives.ReadInt32BigEndian(offsets[(12 + run * 8)..]);
            // Negative offsets are refused, so presentation never comes before decode time.
            if (difference < 0)
                return new CompositionOffsets { Failed = true };
            offsetRuns[run] = (count, difference);
            countedSamples += count;
        }

        // The counts must cover exactly the stts samples, so Next never runs past the last run.
        return countedSamples == samples
            ? new CompositionOffsets { Runs = offsetRuns }
            : new CompositionOffsets { Failed = true };
    }

    private static TimeSpan ToTime(long units, uint timescale)
    {
        // Int128 keeps units times 10,000,000 from overflowing, and the division truncates.
        // Example: 900000 units at timescale 90000 gives 100,000,000 ticks, which is 10 s.
        return TimeSpan.FromTicks((long)((Int128)units * TimeSpan.TicksPerSecond / timescale));
    }

    /// <summary>
    /// A mutable cursor over the offset runs. ReadFrames keeps it in a local variable, so each Next
    /// call advances that same copy.
    /// </summary>
    private struct CompositionOffsets
    {
        private int _run;
        private uint _used;

        public (uint Count, int Difference)[]? Runs { get; init; }
        public bool Failed { get; init; }

        public int Next()
        {
            if (Runs is null)
                return 0;
            // The while loop skips runs whose count is zero. Example: runs (2,0),(0,7),(1,512)
            // yield 0, 0, 512.
            while (_used >= Runs[_run].Count)
            {
                _run++;
                _used = 0;
            }
            _used++;
            return Runs[_run].Difference;
        }
    }}
