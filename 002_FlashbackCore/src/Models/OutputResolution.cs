/*
 * Output resolution: keep the source size, or a fixed 720p to 2160p target.
 */
namespace Flashback.Core.Models;

public enum OutputResolution
{
    Source,
    Hd720,
    FullHd1080,
    QuadHd1440,
    UltraHd2160
}
