/*
 * Decides which game, if any, a recording belongs to, and applies the user's naming rules to it,
 * falling back to a desktop context when nothing is detected. Settings, parsed naming rules and
 * detection hints live in one immutable snapshot that UpdateLiveSettings replaces as a whole. Read
 * adds a display-wide detection when an automatic display target is configured and also returns
 * the tracker's label. Every path ends in ApplyNaming, which sanitizes desktop names or rewrites a
 * detected game's name from a matching rule.
 */
using Flashback.Core.Models;
using Flashback.Core.Services;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Samples the foreground game for a recording, using detection hints and naming rules derived from the
/// current settings; <see cref="ReadGame(IActiveGameDetector, RecordingSettings, IReadOnlyDictionary{string, GameNamingRule})"/>
/// is the stateless form of the same read.
/// </summary>
internal sealed class RecordingContextSampler
{
    private readonly IActiveGameDetector _detector;
    private readonly Func<string, IReadOnlyDictionary<string, GameNamingRule>> _parseRules;
    private readonly AutomaticDisplayTargetTracker? _automaticDisplayTracker;

    // Settings and the per-read derivations travel together so a reader never sees a mismatched pair.
    private volatile Snapshot _snapshot;

    /// <summary>
    /// The display tracker exists only when an automatic display device name is non-blank; without
    /// it Read never runs the any-display detection and its label is always null.
    /// </summary>
    internal RecordingContextSampler(
        IActiveGameDetector detector,
        RecordingSettings settings,
        string? automaticDisplayDeviceName,
        Func<string, IReadOnlyDictionary<string, GameNamingRule>>? parseRules = null)
    {
        _detector = detector;
        _parseRules = parseRules ?? ClipNaming.ParseGameNamingRules;
        _snapshot = CreateSnapshot(settings);
        _automaticDisplayTracker = string.IsNullOrWhiteSpace(automaticDisplayDeviceName)
            ? null
            : new AutomaticDisplayTargetTracker(automaticDisplayDeviceName);
    }

    private Snapshot CreateSnapshot(RecordingSettings settings) => new(
        settings,
        _parseRules(settings.GameNamingRules),
        GameDetectionHint.FromProfiles(settings.GameProfiles));

    /// <summary>
    /// Re-points detection at the latest settings during a live update and rebuilds the per-read derivations.
    /// </summary>
    internal void UpdateLiveSettings(RecordingSettings live)
    {
        ArgumentNullException.ThrowIfNull(live);
        // The new snapshot is built fully before the single volatile write, so a concurrent read
        // sees either the old or the new settings with their matching rules and hints.
        _snapshot = CreateSnapshot(RecorderLiveSettings.Copy(_snapshot.Settings, live));
    }

    /// <summary>
    /// The settings the sampler currently reads from.
    /// </summary>
    internal RecordingSettings Settings => _snapshot.Settings;

    internal GameContext? ReadGame()
    {
        // Copied to a local once so one call reads settings, rules and hints from the same
        // snapshot even if an update lands mid-call.
        var snapshot = _snapshot;
        return ReadGame(_detector, snapshot.Settings, snapshot.GameNamingRules, snapshot.DetectionHints);
    }

    internal (GameContext? Game, string? Label) Read()
    {
        var snapshot = _snapshot;
        var exhaustiveDetection = _automaticDisplayTracker is null
            ? null
            : _detector.DetectActiveGameOnAnyDisplay(snapshot.DetectionHints);
        var automaticLabel = _automaticDisplayTracker?.Observe(exhaustiveDetection?.DisplayDeviceName);
        // Without a display-wide result, a detected display name or a configured display, this
        // falls back to the single-display read, which runs the detector again.
        if (exhaustiveDetection is null ||
            string.IsNullOrWhiteSpace(exhaustiveDetection.DisplayDeviceName) ||
            string.IsNullOrWhiteSpace(snapshot.Settings.DisplayDeviceName))
        {
            return (ReadGame(_detector, snapshot.Settings, snapshot.GameNamingRules, snapshot.DetectionHints), automaticLabel);
        }

        // The game is kept only when recognition is on and both display names match after trimming
        // and ignoring case, so "Display1 " matches "display1"; any other display yields null,
        // which becomes the desktop context.
        var detected = snapshot.Settings.GameRecognitionEnabled &&
            string.Equals(
                snapshot.Settings.DisplayDeviceName.Trim(),
                exhaustiveDetection.DisplayDeviceName.Trim(),
                StringComparison.OrdinalIgnoreCase)
            ? exhaustiveDetection.Game
            : null;

        return (ApplyNaming(snapshot.Settings, snapshot.GameNamingRules, detected, DateTimeOffset.Now), automaticLabel);
    }

        /// <summary>
        /// Rebuilds the detection hints from the profiles on every call, where the instance path
        /// reuses the ones cached in the snapshot.
        /// </summary>
        internal static GameContext? ReadGame(
                IActiveGameDetector detector,
                RecordingSettings settings,
                IReadOnlyDictionary<string, GameNamingRule> gameNamingRules) =>
            ReadGame(detector, settings, gameNamingRules, GameDetectionHint.FromProfiles(settings.GameProfiles));

        internal static GameContext? ReadGame(
                IActiveGameDetector detector,
                RecordingSettings settings,
                IReadOnlyDictionary<string, GameNamingRule> gameNamingRules,
                IReadOnlyList<GameDetectionHint> detectionHints)
        {
            var now = DateTimeOffset.Now;
            var detected = settings.GameRecognitionEnabled
                ? detector.DetectActiveGame(settings.DisplayDeviceName, detectionHints)
                : null;
            return ApplyNaming(settings, gameNamingRules, detected, now);
        }

        private static GameContext? ApplyNaming(
                RecordingSettings settings,
                IReadOnlyDictionary<string, GameNamingRule> gameNamingRules,
                GameContext? detected,
                DateTimeOffset now)
        {
            // Blank or invalid desktop names are sanitized with "Desktop" as the default for both
            // the display and folder name.
            if (detected is null)
            {
                var desktopName = ClipNaming.SanitizeFileComponent(settings.DesktopName, "Desktop");
                var desktopFolderName = ClipNaming.SanitizeFileComponent(settings.DesktopFolderName, "Desktop");
                return GameContext.Desktop(now, desktopName, desktopFolderName);
            }

            var matchedRule = ClipNaming.FindGameNamingRule(
                gameNamingRules,
                detected.ProcessName,
                detected.Name,
                plainRuleApplies: !detected.IsTitledSharedHostGame);
            if (matchedRule is null)
            {
                return detected;
            }

            // RecognizedName keeps the first detected name: a game detected as "X" that matches a
            // rule showing "Y" gets Name "Y" and RecognizedName "X", and an existing
            // RecognizedName is left as is.
            return detected with
            {
                Name = matchedRule.DisplayName,
                FolderName = matchedRule.FolderName,
                RecognizedName = detected.RecognizedName ?? detected.Name
            };
        }

        private sealed record Snapshot(
            RecordingSettings Settings,
            IReadOnlyDictionary<string, GameNamingRule> GameNamingRules,
            IReadOnlyList<GameDetectionHint> DetectionHints);
    }
