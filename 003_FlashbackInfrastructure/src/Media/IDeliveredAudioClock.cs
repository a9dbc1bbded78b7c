/*
 * Tells whether audio has been delivered through a QPC time in 100-nanosecond units.
 */
namespace Flashback.Infrastructure.Media;

internal interface IDeliveredAudioClock
{
    bool HasDeliveredAudioThrough(long qpcHundredNanoseconds);
}
