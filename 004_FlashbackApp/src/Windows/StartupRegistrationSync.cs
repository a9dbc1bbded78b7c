
namespace Flashback.App.Windows;

/// <summary>
/// Keeps Flashback's startup registration in line with the saved Start with Windows
/// preference, off the UI thread. <see cref="SynchronizeAfterLaunchAsync"/> writes only when
/// nothing has been written yet, while <see cref="Synchronize"/> runs on every change of the
/// preference. When the registration cannot be written, <see cref="UnfollowedChoice"/>
/// records whether Windows' own startup setting disagrees with the preference, so a
/// "Turn on in Windows settings" action is offered only when that answer changes, rather
/// than on every round for as long as the difference stays.
/// </summary>
internal sealed class StartupRegistrationSync
{
    private readonly Action<bool> setEnabled;
    private readonly Func<bool> isEnabledForCurrentExecutable;
    private readonly Action<Exception> reportFailure;
    private readonly Func<bool?> startsAtSignIn;
    private readonly Action turnOnInWindows;
    private readonly object _gate = new();
    private bool _written;
    private int _unfollowedChoice = Unknown;

    /// <summary>
    /// <paramref name="startsAtSignIn"/> reports Windows' own startup setting -
    /// <see langword="true"/> or <see langword="false"/> when it can be read, or
    /// <see langword="null"/> when it cannot - and <paramref name="turnOnInWindows"/> turns
    /// the same setting on. Both may be <see langword="null"/>.
    /// </summary>
    public StartupRegistrationSync(
        Action<bool> setEnabled,
        Func<bool> isEnabledForCurrentExecutable,
        Action<Exception> reportFailure,
        Func<bool?>? startsAtSignIn = null,
        Action? turnOnInWindows = null)
    {
        this.setEnabled = setEnabled;
        this.isEnabledForCurrentExecutable = isEnabledForCurrentExecutable;
        this.reportFailure = reportFailure;
        this.startsAtSignIn = startsAtSignIn;
        this.turnOnInWindows = turnOnInWindows;
    }

    /// <summary>
    /// Raised with the new <see cref="UnfollowedChoice"/> whenever it changes:
    /// <see langword="true"/> or <see langword="false"/> when the registration could not be
    /// written and Windows' own setting disagrees with the preference, and
    /// <see langword="null"/> once a registration has been written or the two agree.
    /// Raised at most once per distinct answer, so a question whose answer stays the same
    /// is not asked again on every later round. May be called on any thread.
    /// </summary>
    internal event Action<bool?>? UnfollowedChoiceChanged;

    // _unfollowedChoice is the value above; -1 an unknown answer, 0 Windows Settings reports
    // not starting Flashback at sign-in, 1 that it does - so a surface that subscribes
    // late can still ask what was last established, without parsing an event's payload.
    internal bool? UnfollowedChoice => Volatile.Read(ref _unfollowedChoice) switch
    {
        Disabled => false,
        Enabled => true,
        _ => null
    };

    /// <summary>
    /// Returns at once with the work on a thread-pool thread; the lock inside still orders it
    /// against Synchronize, so whichever runs first wins and a later launch call writes nothing.
    /// </summary>
    internal Task SynchronizeAfterLaunchAsync(bool startWithWindows)
    {
        return Task.Run(() =>
        {
            lock (_gate)
            {
                // Any earlier round, successful or not, counts as written, so the launch check
                // never overrides a choice the user already made.
                if (_written)
                {
                    return;
                }

                // A null previous value means no turn-on in Windows settings is attempted from
                // launch.
                SynchronizeCore(startWithWindows, previousStartWithWindows: null);
            }
        });
    }

    internal void Synchronize(bool startWithWindows, bool? previousStartWithWindows)
    {
        lock (_gate)
        {
            SynchronizeCore(startWithWindows, previousStartWithWindows);
        }
    }

    private void SynchronizeCore(bool startWithWindows, bool? previousStartWithWindows)
    {
        // Set before anything can throw, so a failed round still stops a later launch check from
        // retrying.
        _written = true;

        // Runs regardless of whether the registration below changes or fails: turning the
        // preference back on also turns on Windows' own startup setting.
        if (startWithWindows && previousStartWithWindows == false && turnOnInWindows is not null)
        {
            try
            {
                turnOnInWindows();
            }
            catch (Exception ex)
            {
                reportFailure(ex);
            }
        }

        try
        {
            // The pure check decides whether a write is needed at all; when it says no, the
            // earlier answer is left as it was.
            if (App.StartupRegistrationNeedsSync(startWithWindows, previousStartWithWindows, isEnabledForCurrentExecutable))
            {
                setEnabled(startWithWindows);

                // Only a registration that was written clears an earlier answer.
                SetUnfollowedChoice(null);
            }
        }
        catch (Exception ex)
        {
            reportFailure(ex);
            // An unreadable Windows setting is treated as off; the choice is recorded only when
            // that reading differs from the preference, so a preference of off with an unreadable
            // setting records null.
            SetUnfollowedChoice((StartsAtSignIn() ?? false) == startWithWindows ? null : startWithWindows);
        }
    }

    private bool? StartsAtSignIn()
    {
        try
        {
            return startsAtSignIn?.Invoke();
        }
        catch (Exception)
        {
            // An unreadable entry is the same as one that could not be read at all: the
            // answer stays unknown rather than being guessed at.
            return null;
        }
    }

    private void SetUnfollowedChoice(bool? choice)
    {
        var value = choice switch
        {
            null => Unknown,
            false => Disabled,
            _ => Enabled
        };

        // Exchange both stores and compares in one step, so two threads setting the same answer
        // raise the event once.
        if (Interlocked.Exchange(ref _unfollowedChoice, value) != value)
        {
            // Copied to a local so an unsubscribe between the check and the call cannot leave a
            // null delegate; handlers run under _gate on the calling thread.
            var changed = UnfollowedChoiceChanged;

            changed?.Invoke(choice);
        }
    }
    internal const int Unknown = -1, Disabled = 0, Enabled = 1;
}
