using System;

namespace Flashback.Infrastructure.Media
{
    /// <summary>Folds both recorded streams into the single audio track a player mixes: downmixed to stereo, summed, and protected from clipping.</summary>
    internal static class AudioMixFilter
    {
        /// <summary>
        /// Front centre is folded into both left and right, so a centre-only or surround source is
        /// still heard in a stereo mix.
        /// </summary>
        internal const string ToStereo = "pan=stereo|FL=FL+FC|FR=FR+FC";

        /// <remarks>level=disabled holds attenuation fixed, so the track cannot pump as either source comes and goes.</remarks>
        internal const string Limiter = "alimiter=limit=1:attack=5:release=50:level=disabled:latency=1";

        /// <remarks>normalize=0 sums the tracks at full scale and leaves the limiter to protect them. dropout_transition=0 stops the mix reshaping its volumes when a source falls silent.</remarks>
        internal const string Sum = "amix=inputs=2:duration=longest:dropout_transition=0:normalize=0";

        /// <summary>
        /// Each pad is a bracketed input label such as "[0:a]". The prefix keeps the intermediate
        /// labels unique when several mixes share one filter graph; with prefix "a" they are
        /// "[a_system_stereo]" and "[a_microphone_stereo]".
        /// </summary>
        internal static string Build(string systemPad, string microphonePad, string labelPrefix)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(systemPad);
            ArgumentException.ThrowIfNullOrWhiteSpace(microphonePad);
            ArgumentException.ThrowIfNullOrWhiteSpace(labelPrefix);
            var systemStereo = $"[{labelPrefix}_system_stereo]";
            var microphoneStereo = $"[{labelPrefix}_microphone_stereo]";
            // The limiter is chained with a comma after the sum, so it acts on the mixed track and
            // not on each source.
            return $"{systemPad}{ToStereo}{systemStereo};{microphonePad}{ToStereo}{microphoneStereo};{systemStereo}{microphoneStereo}{Sum},{Limiter}";
        }
    }
}
