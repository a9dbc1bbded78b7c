using System;
using System.Collections.Generic;
using Flashback.Core.Models;
using NAudio.CoreAudioApi;

namespace Flashback.Infrastructure.Media
{
    /// <summary>Which audio sources the engine abandoned because Windows refused to open them, such as a game holding the endpoint through a capture API that excludes other recorders. The video carries on without a lost track rather than losing the whole recording.</summary>
    internal sealed record AudioSourceDrop(
        bool SystemAudio,
        bool Microphone,
        string? SystemAudioDeviceName = null,
        string? MicrophoneName = null,
        int RestoreAttempts = 0)
    {
        /// <summary>How long to wait before testing whether the sources may come back. Sustained retries are spaced out: a source another app holds open legitimately fails each test for the whole game.</summary>
        public TimeSpan RestoreCheckDelay => TimeSpan.FromTicks(RestoreCheckInterval.Ticks << Math.Clamp(RestoreAttempts, 0, 5));

        /// <summary>
        /// The base of RestoreCheckDelay, which doubles per attempt: 0 attempts wait 5 s, 1 waits
        /// 10 s, and 5 or more wait 160 s.
        /// </summary>
        internal static readonly TimeSpan RestoreCheckInterval = TimeSpan.FromSeconds(5);

        /// <remarks>How long the microphone alone may be missing before it earns a restore while a game is open.</remarks>
        internal static readonly TimeSpan MicrophoneRestoreDuringGameAfter = TimeSpan.FromMinutes(1);

        /// <remarks>Which capture sources an engine audio failure named.</remarks>
        internal readonly record struct EngineNamedSources(bool SystemAudio, bool Microphone);

        /// <summary>How long a crashed engine build is counted for, so two crashes are only recognised as the repeat they are when they are close together.</summary>
        internal static readonly TimeSpan RestoreFailureWindow = TimeSpan.FromMinutes(1);

        /// <summary>How long a failure stays on the record for when deciding whether failures repeat.</summary>
        internal static readonly TimeSpan RepeatedFailureWindow = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The first failure retries after half a second, and every later one after one second.
        /// </summary>
        public static TimeSpan GetRetryDelay(int failures)
            => failures > 1 ? TimeSpan.FromSeconds(1) : TimeSpan.FromMilliseconds(500);

        /// <remarks>Whether only the microphone has been missing, with no restore attempted yet, for at least MicrophoneRestoreDuringGameAfter.</remarks>
        public bool IsMicrophoneMissingLong(TimeSpan missingFor)
            => Microphone && !SystemAudio && RestoreAttempts == 0
            && missingFor >= MicrophoneRestoreDuringGameAfter;

        /// <summary>The retry budget before a source is dropped.</summary>
        internal const int RetriesBeforeDropping = 2;

        /// <summary>How many failures inside RepeatedFailureWindow make them a repeat rather than a fresh failure.</summary>
        internal const int RepeatedFailuresBeforeCounting = 3;

        /// <returns>Which sources the engine named in an audio capture failure, searching up to eight inner exceptions, or null when none was named.</returns>
        internal static EngineNamedSources? NamedByEngine(Exception? failure)
        {
            // The depth cap of eight bounds the walk, so a long inner-exception chain cannot make
            // it run on.
            for (var depth = 0; failure is not null && depth < 8; failure = failure.InnerException, depth++)
            {
                var message = failure.Message;
                if (!message.Contains("Audio capture failed: ", StringComparison.Ordinal)) continue;
                var system = message.Contains("AudioOutputDevice", StringComparison.Ordinal);
                var microphone = message.Contains("AudioInputDevice", StringComparison.Ordinal);
                // The first message carrying the marker decides, even if it names neither source;
                // deeper exceptions are then not searched.
                return (system || microphone) ? new EngineNamedSources(system, microphone) : null;
            }
            return null;
        }

        /// <returns>Whether this failure counts as fresh: the session reached recording and fewer than RepeatedFailuresBeforeCounting failures fall inside RepeatedFailureWindow.</returns>
        internal static bool ShouldCountAsFreshAudioFailure(Queue<DateTimeOffset> recentFailures, DateTimeOffset now, bool sessionReachedRecording)
        {
            ArgumentNullException.ThrowIfNull(recentFailures);
            // The current failure is queued before pruning, so it counts toward the total itself:
            // with two others inside the window the count is 3 and the failure is not fresh.
            recentFailures.Enqueue(now);
            while (recentFailures.Count > 0 && now - recentFailures.Peek() > RepeatedFailureWindow) recentFailures.Dequeue();
            // A session that never reached recording is never fresh, whatever the count.
            return sessionReachedRecording && recentFailures.Count < RepeatedFailuresBeforeCounting;
        }

        /// <summary>Which captured sources to drop after an engine failure, or null when no audio is captured.</summary>
        public static AudioSourceDrop? Decide(RecordingSettings captureSettings, string? outputDeviceId, IAudioEndpointProbe probe, AudioSourceDrop? current = null, EngineNamedSources? named = null)
        {
            ArgumentNullException.ThrowIfNull(captureSettings);
            ArgumentNullException.ThrowIfNull(probe);
            var nameSystem = captureSettings.CaptureSystemAudio;
            var nameMicrophone = captureSettings.CaptureMicrophone;
            if (!nameSystem && !nameMicrophone) return null;
            // Only a definite false from the probe marks a source; an unknown answer (null) does
            // not.
            var system = nameSystem && probe.CanOpenForRecording(DataFlow.Render, outputDeviceId) == false;
            var microphone = nameMicrophone && probe.CanOpenForRecording(DataFlow.Capture, captureSettings.MicrophoneDeviceId) == false;
            // When the probe finds nothing, a failure named by the engine decides which captured sources could not be opened.
            if (!system && !microphone && named is { } engine && (engine.SystemAudio && nameSystem || engine.Microphone && nameMicrophone))
            {
                system = nameSystem && engine.SystemAudio;
                microphone = nameMicrophone && engine.Microphone;
            }
            // When neither the probe nor the engine points at a source, every captured source is
            // dropped instead of none.
            if (!system && !microphone)
            {
                system = nameSystem;
                microphone = nameMicrophone;
            }
            // Accumulate what already failed.
            var dropSystem = system || (current?.SystemAudio ?? false);
            var dropMicrophone = microphone || (current?.Microphone ?? false);
            // A newly failed source takes a fresh endpoint name; a source failed earlier keeps the
            // name it was dropped with.
            var systemName = system ? probe.GetEndpointName(DataFlow.Render, outputDeviceId) : current?.SystemAudioDeviceName;
            var microphoneName = microphone ? probe.GetEndpointName(DataFlow.Capture, captureSettings.MicrophoneDeviceId) : current?.MicrophoneName;
            // Starting at zero on purpose: this is the fresh drop of a (re)started session.
            return new AudioSourceDrop(dropSystem, dropMicrophone, systemName, microphoneName, 0);
        }

        /// <returns>The capture settings with the dropped sources removed, so another engine start keeps the agreed video size while opening everything that still works.</returns>
        public RecordingSettings ApplyTo(RecordingSettings captureSettings)
        {
            ArgumentNullException.ThrowIfNull(captureSettings);
            // Only capture flags are switched off, so a source the settings already leave out
            // stays out and nothing is switched back on.
            return captureSettings with
            {
                CaptureSystemAudio = captureSettings.CaptureSystemAudio && !SystemAudio,
                CaptureMicrophone = captureSettings.CaptureMicrophone && !Microphone
            };
        }

        /// <returns>Whether restarting can restore every source this drop holds.</returns>
        public bool CanRestore(RecordingSettings captureSettings, string? outputDeviceId, IAudioEndpointProbe probe, bool requireDefiniteAnswer = false)
        {
            // An unknown answer tries unless a definite answer is required, in which case only a real true counts.
            bool Opens(bool? answer) => requireDefiniteAnswer ? answer == true : answer != false;
            ArgumentNullException.ThrowIfNull(captureSettings);
            ArgumentNullException.ThrowIfNull(probe);
            // A source not in this drop, or no longer captured, never blocks a restore and is not
            // probed.
            return (!SystemAudio || !captureSettings.CaptureSystemAudio || Opens(probe.CanOpenForRecording(DataFlow.Render, outputDeviceId)))
                && (!Microphone || !captureSettings.CaptureMicrophone || Opens(probe.CanOpenForRecording(DataFlow.Capture, captureSettings.MicrophoneDeviceId)));
        }

        /// <summary>Whether the dropped sources should be offered again. The sources must open; then a game in front must leave first, unless the default device changed or the microphone has been missing long.</summary>
        public static bool ShouldRestore(bool sourcesOpen, bool gameInFront, bool defaultDeviceChanged, bool microphoneMissingLong = false)
            => sourcesOpen && (!gameInFront || defaultDeviceChanged || microphoneMissingLong);

        /// <summary>Whether the engine named no source outside this drop. Nothing named counts as true.</summary>
        internal static bool NamesOnlySourcesOf(EngineNamedSources? named, AudioSourceDrop drop)
            => named is not EngineNamedSources n
            || ((!n.SystemAudio || drop.SystemAudio) && (!n.Microphone || drop.Microphone));

        public string DescribeStatus()
        {
            return $"Recording without {DescribeSources()} audio: Windows would not open it, often because another app is using it. Flashback will add it back automatically.";
        }

        public string DescribeSources()
        {
            var names = new List<string>(2);
            // Without a device name the generic label is used, e.g. "desktop and microphone" when
            // both were dropped unnamed.
            if (SystemAudio) names.Add(SystemAudioDeviceName ?? "desktop");
            if (Microphone) names.Add(MicrophoneName ?? "microphone");
            return string.Join(" and ", names);
        }
    }
}
