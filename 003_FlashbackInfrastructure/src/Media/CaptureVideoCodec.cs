/*
 * The three video codecs a capture can use: H.264, HEVC, AV1.
 */
namespace Flashback.Infrastructure.Media;

public enum CaptureVideoCodec { H264, Hevc, Av1 }
