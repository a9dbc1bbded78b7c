namespace Flashback.Infrastructure.Media;

/// <summary>Video-encode hardware use on the recording's GPU adapter.</summary>
internal readonly record struct EncoderLoad(double TotalPercent, double OtherAppsPercent);
