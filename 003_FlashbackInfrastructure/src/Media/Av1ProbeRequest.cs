/*
 * Bundles a probe key with a codec preference; OfferOpen defaults false.
 */
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Media;

public sealed record Av1ProbeRequest(
    Av1ProbeKey Key,
    CaptureVideoCodecPreference Preference,
    bool OfferOpen = false);
