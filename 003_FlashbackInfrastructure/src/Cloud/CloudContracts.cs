/*
 * Immutable records carrying limits for cloud media uploads and a storage usage snapshot; they
 * hold values only and check nothing themselves.
 */
using System;
using System.Collections.Generic;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// Image defaults to null when omitted, so consumers must handle a policy with no image limits.
/// </summary>
public sealed record CloudMediaPolicy(
    string Container,
    string PreferredVideoCodec,
    IReadOnlyList<string> AllowedVideoCodecs,
    string PreferredAudioCodec,
    IReadOnlyList<string> AllowedAudioCodecs,
    int MaxWidth,
    int MaxHeight,
    double MaxFps,
    bool FastStartRequired,
    CloudPosterPolicy Poster,
    long SinglePutThresholdBytes,
    int MultipartPartBytes,
    int UploadUrlExpiresSeconds,
    CloudImagePolicy? Image = null);

public sealed record CloudPosterPolicy(string MimeType, int Width, int Height, long MaxBytes);

public sealed record CloudImagePolicy(IReadOnlyList<string> MimeTypes, long MaxBytes, int MinWidth, int MinHeight, int MaxWidth, int MaxHeight, long MaxPixels);

/// <summary>
/// OverQuotaSince and RemovalAfter default to null when not supplied.
/// </summary>
public sealed record CloudStorage(long UsedBytes, long ReservedBytes, long QuotaBytes, DateTimeOffset? OverQuotaSince = null, DateTimeOffset? RemovalAfter = null);
