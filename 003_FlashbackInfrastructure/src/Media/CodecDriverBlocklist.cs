using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Media;

public sealed class CodecDriverBlocklist
{
    internal const string FileName = "codec-blocklist.json";

    private readonly IReadOnlyList<CodecDriverBlock> _blocks;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static IReadOnlyList<CodecDriverBlock> BuiltIn { get; } =
    [
        .. Turing(CaptureVideoCodec.H264),
        .. Turing(CaptureVideoCodec.Hevc),
        new CodecDriverBlock(
            "NVIDIA drivers before 545 cannot encode AV1 wider than 4096 pixels. Update the graphics driver to record it.",
            CaptureVideoCodec.Av1,
            AdapterVendor.Nvidia,
            0,
            65535,
            0,
            54500,
            4097,
            null)
    ];

    private static CodecDriverBlock[] Turing(CaptureVideoCodec codec) =>
    [
        new(
            "NVIDIA driver 551.61 corrupts video encoded on GTX 1630, 1650 and 1650 Ti cards. Update the graphics driver (551.68 or later).",
            codec,
            AdapterVendor.Nvidia,
            8064,
            8191,
            55161,
            55168,
            0,
            "GeForce GTX 16(30|50)( Ti)?( with Max-Q.*)?$")
    ];

    public CodecDriverBlocklist(IReadOnlyList<CodecDriverBlock> blocks)
    {
        _blocks = blocks;
    }

    public static CodecDriverBlocklist Default { get; } = new(BuiltIn);

    public static CodecDriverBlocklist Load(string path)
    {
        // A blank or absent path is the normal no-settings case and yields the shared built-in
        // list.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return Default;
        }

        try
        {
            // A JSON null literal deserializes to null, so it is treated as an empty array and the
            // result equals the built-in list.
            var loaded = JsonSerializer.Deserialize<CodecDriverBlock[]>(File.ReadAllText(path), JsonOptions) ?? [];
            var blocks = new List<CodecDriverBlock>(BuiltIn);
            // Loaded entries are appended after the built-in ones and Find returns the first
            // match, so a file entry never overrides a built-in block that also matches.
            blocks.AddRange(loaded.Where(static block => block is { Reason: not null }));
            return new CodecDriverBlocklist(blocks);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // A file that cannot be read or parsed falls back to the built-in list alone; only
            // these four exception types are absorbed, any other still propagates.
            return Default;
        }
    }

    /// <summary>
    /// Without an adapter identity nothing can be compared, so no block is reported.
    /// </summary>
    public CodecDriverBlock? Find(CaptureVideoCodec codec, EncodeAdapterIdentity? adapter, int encodeWidth = 0) =>
        adapter is null
            ? null
            : _blocks.FirstOrDefault(block => block.Matches(codec, adapter, encodeWidth));
}
