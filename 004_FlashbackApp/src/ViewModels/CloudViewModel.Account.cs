using System.Diagnostics;
using Flashback.App.Services;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// Connecting to the cloud: the policy, signing in and out, and keeping the account current.
/// </summary>
public sealed partial class CloudViewModel
{
    /// <summary>How long one session renewal may take before the action that needed it gives up.</summary>
    internal static readonly TimeSpan SessionRefreshTimeout = TimeSpan.FromSeconds(20);

    private Task? _initializing;

    /// <summary>
    /// Loads the policy, and the account and clips of a stored session, once per page visit or
    /// whenever they have aged out. Failures never escape: they leave <see cref="LastError"/> set
    /// and the page offers Try again.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (!IsFeatureAvailable || _disposed)
        {
            return Task.CompletedTask;
        }

        // Callers arriving while a load runs share it rather than starting a second one.
        if (_initializing is { IsCompleted: false } running)
        {
            return running;
        }

        var load = RunInitializeAsync(cancellationToken);
        _initializing = load.IsCompleted ? null : load;
        return load;
    }

    private async Task RunInitializeAsync(CancellationToken cancellationToken)
    {
        try
        {
            CloudReleaseGate.EnsureEnabled();
            if (_policy is null || IsOlderThan(_policyLoadedAt, PolicyMaximumAge))
            {
                ApplyPolicy(await _client.Value.GetPolicyAsync(cancellationToken));
                RaisePolicyStateChanged();
            }

            if (!_client.Value.HasStoredSession)
            {
                ClearAccountIfSessionEnded();
                ReadPendingUpload();
                SetProperty(ref _initialized, true, nameof(IsInitialized));
                StatusText = HasPendingUpload
                    ? "Sign in to resume the paused upload, or discard it."
                    : IdleStatusText;
            }
            else if (_account is null || IsOlderThan(_accountRefreshedAt, AccountMaximumAge))
            {
                await RefreshAccountAndClipsAsync(cancellationToken);
            }

            LastError = null;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            ClearAccountIfSessionEnded();
            LastError = FriendlyMessage(exception, UnreachableMessage);
            await _log.WriteAsync("WARN", "Flashback Cloud could not be loaded.", exception);
        }
        finally
        {
            _initializing = null;
        }
    }

    /// <summary>Loads the page again after a failed first load.</summary>
    public Task RetryConnectionAsync()
    {
        LastError = null;
        return InitializeAsync();
    }

    /// <summary>Reads the account and the clip list again; failures reach the caller.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        await EnsurePolicyAsync(cancellationToken);
        if (!_client.Value.HasStoredSession)
        {
            ClearAccountIfSessionEnded();
            return;
        }

        try
        {
            if (!await RefreshAccountAndClipsAsync(cancellationToken))
            {
                throw new InvalidOperationException("The Cloud account changed. Try again.");
            }
            LastError = null;
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            ClearAccountIfSessionEnded();
            throw;
        }
    }

    /// <summary>
    /// Opens the browser sign-in and waits for it. <see cref="CancelSignIn"/> abandons the wait,
    /// which ends here as an <see cref="OperationCanceledException"/>.
    /// </summary>
    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        await EnsurePolicyAsync(cancellationToken);
        if (IsBusy)
        {
            throw new InvalidOperationException("Wait for the current Cloud action to finish, then try again.");
        }

        using var signIn = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _signInCancellation = signIn;
        IsSigningIn = true;
        IsBusy = true;
        LastError = null;
        try
        {
            await _client.Value.SignInAsync(_policy!, signIn.Token);
            // A new session is a new account: anything still loading for the old one is dropped.
            Interlocked.Increment(ref _accountGeneration);
            if (!await RefreshAccountAndClipsAsync(signIn.Token))
            {
                throw new InvalidOperationException("The Cloud account changed. Try again.");
            }
            await _log.WriteAsync("INFO", "Signed in to Flashback Cloud.", null);
        }
        finally
        {
            _signInCancellation = null;
            IsSigningIn = false;
            IsBusy = false;
        }
    }

    public void CancelSignIn() => _signInCancellation?.Cancel();

    /// <summary>
    /// Signs this PC out. Automatic uploads are stopped at their checkpoint first; a manual upload
    /// is waited for, since the hold joins the same gate.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (_isActionBusy)
        {
            throw new InvalidOperationException("Wait for the current Cloud action to finish, then try again.");
        }

        Interlocked.Increment(ref _accountGeneration);
        CancelBillingWatch();
        IsBusy = true;
        try
        {
            using (await _host.HoldTransfersAsync(cancelRunning: true, cancellationToken))
            {
                // Sign-out takes effect locally even when revoking the session on the server
                // fails; the client retries the revocation later.
                await _client.Value.SignOutAsync(cancellationToken);
                ClearAccount();
                ReadPendingUpload();
                LastError = null;
                StatusText = "Signed out of Flashback Cloud. Clips on this PC are untouched.";
            }
            await _log.WriteAsync("INFO", "Signed out of Flashback Cloud.", null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Renews the stored session by reading the account with it. A failure clears the shown
    /// account only when asked and only when the session is really gone.
    /// </summary>
    internal async Task RefreshSessionAsync(bool clearOnFailure = true)
    {
        var generation = Volatile.Read(ref _accountGeneration);
        try
        {
            var account = await _client.Value.GetAccountAsync(CancellationToken.None);
            await RunOnInterfaceThreadAsync(() =>
            {
                if (IsCurrentAccountGeneration(generation) && _client.Value.HasStoredSession)
                {
                    ApplyAccount(account);
                }
            });
        }
        catch (Exception exception) when (IsExpectedFailure(exception))
        {
            if (clearOnFailure)
            {
                ClearAccountIfSessionEnded();
            }
            throw;
        }
    }

    /// <summary>Waits for <paramref name="task"/> at most <see cref="SessionRefreshTimeout"/>.</summary>
    /// <exception cref="CloudOperationTimeoutException">The task did not finish in time.</exception>
    internal async Task WithTimeoutAsync(Task task, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(task);
        try
        {
            await task.WaitAsync(SessionRefreshTimeout, cancellationToken);
        }
        catch (TimeoutException exception)
        {
            // The task keeps running; its outcome is observed so it can't surface later unhandled.
            _ = task.ContinueWith(static finished => finished.Exception, TaskScheduler.Default);
            throw new CloudOperationTimeoutException(exception);
        }
    }

    private static bool IsOlderThan(long timestamp, TimeSpan maximumAge) =>
        timestamp == 0 || Stopwatch.GetElapsedTime(timestamp) > maximumAge;
}
