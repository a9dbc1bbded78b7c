using System;
using System.Runtime.ExceptionServices;

namespace Flashback.Infrastructure.Media
{
    /// <summary>Runs abandonment cleanup which cannot abort itself, while preserving the caller's original failure.</summary>
    internal static class AudioResourceCleanup
    {
        /// <summary>
        /// Every action runs even after one throws. The caller's failure, or else the first cleanup
        /// failure, is the one returned; later failures are discarded.
        /// </summary>
        public static Exception? Run(Exception? firstFailure, params Action[] cleanupActions)
        {
            ArgumentNullException.ThrowIfNull(cleanupActions);
            foreach (var cleanup in cleanupActions)
            {
                // A null action throws here before any later action runs, but actions already run
                // stay run.
                ArgumentNullException.ThrowIfNull(cleanup);
                try { cleanup(); }
                catch (Exception failure) { firstFailure ??= failure; }
            }
            return firstFailure;
        }

        public static void RunAndThrow(params Action[] cleanupActions)
        {
            var failure = Run(null, cleanupActions);
            // Rethrowing through ExceptionDispatchInfo keeps the failing cleanup's original stack
            // trace.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>Runs operation cleanup even when operation fails. A cleanup failure is reported only when the operation otherwise succeeds, so it cannot replace the original failure.</summary>
        public static T RunWithCleanup<T>(Func<T> operation, params Action[] cleanupActions)
        {
            ArgumentNullException.ThrowIfNull(operation);
            ArgumentNullException.ThrowIfNull(cleanupActions);
            Exception? failure = null;
            try { return operation(); }
            catch (Exception exception) { failure = exception; throw; }
            finally
            {
                // Runs in finally, so cleanup also happens when the operation throws; the original
                // exception then keeps propagating from the bare throw.
                var cleanupFailure = Run(failure, cleanupActions);
                if (failure is null && cleanupFailure is not null) ExceptionDispatchInfo.Capture(cleanupFailure).Throw();
            }
        }
    }
}
