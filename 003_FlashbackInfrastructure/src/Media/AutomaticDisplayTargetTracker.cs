/*
 * Debounces display changes: a detected device name that differs from the fixed current name is
 * returned only after it has been seen on RequiredStableSamples consecutive calls to Observe, and
 * any blank sample or one matching the current name clears the candidate.
 */
namespace Flashback.Infrastructure.Media;

internal sealed class AutomaticDisplayTargetTracker
{
    internal const int RequiredStableSamples = 2;
    private readonly string _currentDisplayDeviceName;
    private string? _candidateDisplayDeviceName;
    private int _candidateSamples;

    internal AutomaticDisplayTargetTracker(string currentDisplayDeviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(currentDisplayDeviceName);
        _currentDisplayDeviceName = currentDisplayDeviceName.Trim();
    }

    internal string? Observe(string? detectedDisplayDeviceName)
    {
        if (string.IsNullOrWhiteSpace(detectedDisplayDeviceName)
            || string.Equals(detectedDisplayDeviceName.Trim(), _currentDisplayDeviceName, StringComparison.OrdinalIgnoreCase))
        {
            ResetCandidate();
            return null;
        }

        string detected = detectedDisplayDeviceName.Trim();
        if (string.Equals(detected, _candidateDisplayDeviceName, StringComparison.OrdinalIgnoreCase))
            _candidateSamples++;
        else
        {
            _candidateDisplayDeviceName = detected;
            _candidateSamples = 1;
        }

        // With 2 required, observing B, B returns null then B; B, C, C returns null, null, C; a
        // further B after B, B keeps returning B because the count keeps growing.
        return _candidateSamples >= RequiredStableSamples ? _candidateDisplayDeviceName : null;
    }

    private void ResetCandidate()
    {
        _candidateDisplayDeviceName = null;
        _candidateSamples = 0;
    }
}
