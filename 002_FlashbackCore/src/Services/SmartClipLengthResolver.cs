/*
 * Decides a clip's length from the gesture, the default duration and the smart-length settings,
 * then trims it to the history actually buffered. GetRequiredHistorySeconds reports how many
 * seconds to keep for the default, double-tap and game-profile lengths. Both clamp the default to
 * 15 seconds through one day.
 */
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public static class SmartClipLengthResolver
{
    public static ClipLengthDecision Resolve(
        ClipLengthRequest request,
        int defaultDurationSeconds,
        SmartClipLengthSettings settings,
        TimeSpan? availableHistory = null)
    {
        var normalizedDefault = Math.Clamp(
            defaultDurationSeconds,
            15,
            86400);
        // Null and invalid settings both turn smart length off and mark the decision as a legacy
        // fallback.
        var validSettings = settings is not null && settings.Validate().Count == 0;
        var effectiveSettings = validSettings
            ? settings!
            : SmartClipLengthSettings.CreateDefaults(normalizedDefault);
        var smartEnabled = validSettings && effectiveSettings.Enabled;

        // A double tap never yields less than the default. An explicit request without a positive
        // value falls through to the default and is flagged as a legacy fallback.
        var seconds = request.Gesture switch
        {
            ClipLengthGesture.DoubleTap when smartEnabled =>
                Math.Max(normalizedDefault, effectiveSettings.DoubleTapDurationSeconds),
            ClipLengthGesture.ExplicitDuration when request.ExplicitDurationSeconds is > 0 =>
                Math.Clamp(
                    request.ExplicitDurationSeconds.Value,
                    1,
                    86400),
            _ => normalizedDefault,
        };
        var legacyFallback = !validSettings
            || (request.Gesture == ClipLengthGesture.ExplicitDuration
                && request.ExplicitDurationSeconds is not > 0);
        var requestedDuration = TimeSpan.FromSeconds(seconds);
        // Negative history counts as zero. For example, a 120 s request with 45 s buffered gives
        // 45 s and sets the shortened flag.
        var availableDuration = availableHistory is null
            ? requestedDuration
            : TimeSpan.FromTicks(Math.Max(0, availableHistory.Value.Ticks));
        var actualDuration = availableDuration < requestedDuration
            ? availableDuration
            : requestedDuration;

        return new ClipLengthDecision(
            request.Gesture,
            requestedDuration,
            actualDuration,
            actualDuration < requestedDuration,
            legacyFallback);
    }

    public static int GetRequiredHistorySeconds(
        int defaultDurationSeconds,
        SmartClipLengthSettings settings,
        GameProfileSet? profiles = null)
    {
        var result = Math.Clamp(
            defaultDurationSeconds,
            15,
            86400);
        if (settings is not null && settings.Enabled && settings.Validate().Count == 0)
            result = Math.Max(result, settings.DoubleTapDurationSeconds);

        // Overrides count only for an enabled set at schema version 1, and only from enabled
        // profiles that pass validation; a null list or a null entry is skipped.
        if (profiles is { Enabled: true, SchemaVersion: 1 })
        {
            foreach (var profile in profiles.Profiles ?? Array.Empty<GameRecordingProfile>())
            {
                if (profile is not { Enabled: true } || profile.Validate().Count > 0)
                    continue;
                var duration = profile.Overrides.ClipDurationSeconds;
                if (duration is { } value)
                    result = Math.Max(result, value);
            }
        }

        // Clamped again because a profile override may fall outside 15 to 86400.
        return Math.Clamp(result, 15, 86400);
    }
}
