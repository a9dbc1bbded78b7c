/*
 * Observe is called repeatedly with the microphone's placed frame count and the time, and answers
 * what to do about a stall. A count unchanged for four seconds asks for a reopen, at most once
 * every 30 seconds; after two reopens without enough audio between them, the next stall asks for
 * mixed audio once, and later stalls then return None.
 */
namespace Flashback.Infrastructure.Media;

/// Tells a stopped microphone apart from a quiet one and copes with its frame count starting over.
internal sealed class MicrophoneStallWatch
{
    internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(4);
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
    internal const int ReopensBeforeMixedAudio = 2;
    internal const long WorkingAgainFrames = 48_000L;

    private long? _frames;
    private long _framesAtLastReopen;
    private DateTimeOffset _lastGrowthAt;
    private DateTimeOffset? _lastRolloverAt;
    private int _reopensWithoutAudio;
    private bool _mixedAudioRequested;

    public MicrophoneStallAction Observe(long? placedFrames, DateTimeOffset now)
    {
        if (placedFrames is not { } placed)
        {
            // Without a count tracking starts afresh, and the next count is taken as a first
            // reading that leaves the reopen tally alone.
            _frames = null;
            return MicrophoneStallAction.None;
        }
        if (_frames != placed)
        {
            var wasCounting = _frames is not null;
            // The count went backwards, so the device started over.
            if (wasCounting && placed < _frames)
            {
                _framesAtLastReopen = 0;
            }
            _frames = placed;
            _lastGrowthAt = now;
            // Enough audio since the last reopen shows the microphone works again.
            if (wasCounting && placed - _framesAtLastReopen >= WorkingAgainFrames)
            {
                _reopensWithoutAudio = 0;
            }
            return MicrophoneStallAction.None;
        }
        // With the count frozen since 6 s: reopen at 10 s, again at 40 s, mixed audio at 70 s.
        if (_mixedAudioRequested ||
            now - _lastGrowthAt < StallTimeout ||
            _lastRolloverAt is { } last && now - last < RetryInterval)
        {
            return MicrophoneStallAction.None;
        }
        _lastRolloverAt = now;
        _framesAtLastReopen = placed;
        if (_reopensWithoutAudio >= ReopensBeforeMixedAudio)
        {
            _mixedAudioRequested = true;
            return MicrophoneStallAction.UseMixedAudio;
        }
        _reopensWithoutAudio++;
        return MicrophoneStallAction.ReopenMicrophone;
    }
}
