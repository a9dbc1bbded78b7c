/*
 * Drives the Cloud account deletion dialog as a step machine (Loading, Explain, Confirm, Running,
 * Done) that the view reads through flags and ready-made sentences. LoadAsync fetches the preview
 * and moves to Explain, Continue and Back switch between Explain and Confirm, and DeleteAsync runs
 * from Confirm. It ends in Done, or returns to Confirm with an error. Most texts derive from the
 * shared preview, so replacing it raises every dependent property. Deleting sends the preview's
 * token, the trimmed typed word and one idempotency key held for the life of the instance.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Core.Services;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

// What is being deleted, in words a person would read.
public sealed record DeleteAccountSummary(
    string? DisplayName,
    string? Username,
    string? AvatarUrl,
    string Initial,
    string PlanText)
{
    // Always true, and says exactly what this command is permitted to touch.
    public const string LocalClipsSafeMessage =
        "Only Cloud is deleted. Clips, recordings and settings on your PCs are never touched.";

    public bool HasUsername => !string.IsNullOrEmpty(Username);
    // The handle, else the name, for the sentence that says whose account this is.
    public string Handle => HasUsername ? "@" + Username : DisplayName!;
    public string LocalClipsSafeText => LocalClipsSafeMessage;
}

/// <summary>
/// Reaches the server only through the two constructor delegates. Failures come back as
/// CloudRequestException codes, which are compared with the constants below.
/// </summary>
public sealed class DeleteAccountFlow : ObservableObject
{
    /// <summary>
    /// A null summary or delegate throws at once. A null TimeProvider falls back to the system
    /// clock, which is read only to judge how close the confirmation token is to expiring.
    /// </summary>
    public DeleteAccountFlow(
        DeleteAccountSummary summary,
        Func<CancellationToken, Task<CloudDeletionPreview>> loadPreview,
        Func<CloudDeletionConfirmation, CancellationToken, Task<CloudAccountDeletion>> delete,
        TimeProvider? time = null)
    {
        Summary = summary ?? throw new ArgumentNullException(nameof(summary));
        _loadPreview = loadPreview ?? throw new ArgumentNullException(nameof(loadPreview));
        _delete = delete ?? throw new ArgumentNullException(nameof(delete));
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    /// These codes are compared with CloudRequestException.Code. DeleteAsync acts on the expired
    /// code itself, and Describe turns each code into a sentence.
    /// </summary>
    public const string BillingUnavailableCode = "billing_not_configured";
    public const string BillingUnavailableText =
        "Billing is unavailable, so your paid plan can't be cancelled yet. " +
        "Nothing was deleted. Try again later.";
    /// <summary>
    /// DeleteAsync handles this code first by refetching the preview and resending once. Only a
    /// second expiry reaches the Describe sentence that asks the person to reopen the window.
    /// </summary>
    public const string ConfirmationExpiredCode = "deletion_confirmation_expired";
    /// <summary>
    /// SendAsync also raises this code locally when the typed word no longer matches.
    /// </summary>
    public const string ConfirmationMismatchCode = "deletion_confirmation_mismatch";
    public const string AccountUnavailableCode = "account_unavailable";

    private readonly Func<CancellationToken, Task<CloudDeletionPreview>> _loadPreview;
    private readonly Func<CloudDeletionConfirmation, CancellationToken, Task<CloudAccountDeletion>> _delete;
    private readonly TimeProvider _time;
    /// <summary>
    /// Made once per instance, so the first send, the retry after an expired token and any attempt
    /// after an error all carry the same key.
    /// </summary>
    private readonly string _idempotencyKey = Guid.NewGuid().ToString("N");

    private DeleteAccountStep _step;
    private CloudDeletionPreview? _preview;
    /// <summary>
    /// Splits the Loading step into three views: fetching, failed (not fetching, with an error) and
    /// idle before the first load.
    /// </summary>
    private bool _fetching;
    private bool _understood;
    private string _typedText = string.Empty;
    private string? _errorText;
    private CloudAccountDeletion? _result;

    public DeleteAccountSummary Summary { get; }

    public CloudDeletionPreview? Preview
    {
        get => _preview;
        private set
        {
            // The long PreviewProperties list is raised only on an actual change, since nearly
            // every Explain and Confirm text derives from the preview.
            if (!SetProperty(ref _preview, value))
            {
                return;
            }

            foreach (var name in PreviewProperties)
            {
                OnPropertyChanged(name);
            }
        }
    }

    public DeleteAccountStep Step
    {
        get => _step;
        private set
        {
            // A new property that reads _step must be added to this list, or the view keeps
            // showing its old value.
            if (!SetProperty(ref _step, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsLoadingStep));
            OnPropertyChanged(nameof(IsFetching));
            OnPropertyChanged(nameof(IsLoadFailed));
            OnPropertyChanged(nameof(IsExplainStep));
            OnPropertyChanged(nameof(IsConfirmStep));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(IsNotRunning));
            OnPropertyChanged(nameof(IsDone));
            OnPropertyChanged(nameof(IsConfirmOrRunning));
            OnPropertyChanged(nameof(StepText));
            OnPropertyChanged(nameof(TitleText));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(DeleteButtonText));
        }
    }

    public bool IsLoadingStep => _step == DeleteAccountStep.Loading;
    public bool IsFetching => _step == DeleteAccountStep.Loading && _fetching;
    public bool IsLoadFailed => _step == DeleteAccountStep.Loading && !_fetching && HasError;
    public bool IsExplainStep => _step == DeleteAccountStep.Explain;
    public bool IsConfirmStep => _step == DeleteAccountStep.Confirm;
    public bool IsRunning => _step == DeleteAccountStep.Running;
    public bool IsNotRunning => _step != DeleteAccountStep.Running;
    public bool IsConfirmOrRunning => _step is DeleteAccountStep.Confirm or DeleteAccountStep.Running;
    public bool IsDone => _step == DeleteAccountStep.Done;
    public bool CanEdit => _step == DeleteAccountStep.Confirm;
    public string TitleText => _step == DeleteAccountStep.Done
        ? "Your Cloud account is being deleted"
        : "Delete your Cloud account?";
    /// <summary>
    /// Confirm and Running both count as step 2, so the header stays put while the request is in
    /// flight.
    /// </summary>
    public string StepText => _step switch
    {
        DeleteAccountStep.Loading or DeleteAccountStep.Explain => "STEP 1 OF 3",
        DeleteAccountStep.Done => "STEP 3 OF 3",
        _ => "STEP 2 OF 3",
    };

    // Fetches what deleting would remove.
    public async Task<bool> LoadAsync(CancellationToken cancellationToken = default)
    {
        // Refuses outside Loading or while a fetch runs. A failed load leaves the step at Loading
        // with _fetching false, so calling again retries.
        if (_step != DeleteAccountStep.Loading || _fetching)
        {
            return false;
        }

        SetFetching(true);
        ErrorText = null;
        try
        {
            // The preview is set before the step changes, so the Explain texts are raised before
            // that screen is shown.
            Preview = await _loadPreview(cancellationToken);
            SetFetching(false);
            Step = DeleteAccountStep.Explain;
            return true;
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            SetFetching(false);
            // Cancellation gets its own wording. Other expected failures go through
            // FriendlyMessage with the given fallback.
            ErrorText = exception is OperationCanceledException
                ? "Getting the details was stopped. Nothing was deleted."
                : CloudViewModel.FriendlyMessage(
                    exception,
                    "The deletion details couldn't be loaded. Nothing was deleted. Try again.");
            return false;
        }
    }

    /// <summary>
    /// Raises only the two flags that read _fetching, and raises nothing when the value is
    /// unchanged.
    /// </summary>
    private void SetFetching(bool value)
    {
        if (_fetching == value)
        {
            return;
        }

        _fetching = value;
        OnPropertyChanged(nameof(IsFetching));
        OnPropertyChanged(nameof(IsLoadFailed));
    }

    // What the preview says deleting removes.
    private CloudDeletionCounts? Counts => _preview?.Deletes;
    /// <summary>
    /// Without a preview every count reads 0, so these texts say "0 clips" rather than staying
    /// empty.
    /// </summary>
    public string ClipsText => Count(Counts?.Clips ?? 0, "clip");
    public bool HasScreenshots => (Counts?.Screenshots ?? 0) > 0;
    public string ScreenshotsText => Count(Counts?.Screenshots ?? 0, "screenshot");
    public string StorageText => CloudClip.FormatBytes(Counts?.StorageBytes ?? 0);
    /// <summary>
    /// Needs both the profile flag and a non-empty username. DeletedProfileText uses the same test,
    /// so the two never disagree.
    /// </summary>
    public bool HasProfile => Counts is { Profile: true, Username.Length: > 0 };
    public string FriendsText => Count(Counts?.Friends ?? 0, "friend");

    public string DeletedMediaText
    {
        get
        {
            var counts = Counts;
            // The itemised sentence appears when clips plus screenshots is nonzero. For example,
            // Clips 1 and Screenshots 0 gives "1 clip and 0 screenshots (size), and their share
            // links."
            if (counts is not null && counts.Clips + counts.Screenshots != 0)
            {
                return $"{Count(counts.Clips, "clip")} and " +
                    $"{Count(counts.Screenshots, "screenshot")} " +
                    $"({CloudClip.FormatBytes(counts.StorageBytes)}), " +
                    "and their share links.";
            }
            // Reached both before a preview loads and when the preview counts no media.
            return "Every Cloud clip and screenshot and its share link " +
                "(you have none right now).";
        }
    }

    public bool HasUploads => (Counts?.UploadsInProgress ?? 0) > 0;
    public string UploadsText => Count(Counts?.UploadsInProgress ?? 0, "upload") +
        " in progress, which stop now.";

    public string DeletedProfileText
    {
        get
        {
            var counts = Counts;
            return counts is { Profile: true, Username.Length: > 0 }
                ? $"Your profile @{counts.Username}, its picture, " +
                    $"{Count(counts.Collections, "collection")} and your pins."
                : string.Empty;
        }
    }

    public string DeletedSocialText
    {
        get
        {
            var counts = Counts;
            // Unlike the media text, this lists every category even at zero, and it is empty only
            // without a preview.
            return counts is null
                ? string.Empty
                : $"{Count(counts.Friends, "friend")}, " +
                    $"{Count(counts.FriendRequests, "friend request")}, " +
                    $"{Count(counts.Reactions, "reaction")} and {Count(counts.Blocks, "block")} you made.";
        }
    }

    public string RightAwayText => "Right away: you're signed out everywhere, your clips leave the " +
        "web and their links stop working" +
        (HasProfile ? ", and your profile disappears" : string.Empty) + ".";

    /// <summary>
    /// Whether a plan exists comes from the preview's Subscription, but the plan's name comes from
    /// Summary.PlanText.
    /// </summary>
    public string PlanWhenText => _preview?.Subscription is null
        ? "You have no paid plan, so there's nothing to cancel."
        : "Your " + Summary.PlanText + " plan is cancelled now and won't renew. " +
            "The current period isn't refunded, and keeping the account later " +
            "doesn't bring the plan back.";

    public string PurgeText
    {
        get
        {
            var preview = _preview;
            // With RestoreDays 7 this reads "On <weekday, month day>, 7 days later, …". The day
            // count is shown as the server gives it, not computed from the dates.
            return preview is null
                ? string.Empty
                : $"On {Day(preview.ScheduledPurgeAt)}, " +
                    $"{preview.RestoreDays.ToString(CultureInfo.CurrentCulture)} days later, " +
                    "everything above is deleted for good.";
        }
    }

    public string KeepAccountText
    {
        get
        {
            var preview = _preview;
            return preview is null
                ? string.Empty
                : "Until " + Day(preview.ScheduledPurgeAt) + ", signing in to Cloud again " +
                    "with the same account asks what to do. " +
                    "Keep my account puts your clips and profile back as they were; " +
                    "a cancelled plan stays cancelled and an uploaded profile picture stays deleted.";
        }
    }

    public string StartOverText
    {
        get
        {
            var preview = _preview;
            if (preview is null)
            {
                return string.Empty;
            }

            // Checked in order: a sign-in that can never create an account, then one that is
            // rate-limited until AllowedAt, then the normal choice with the purge day as cutoff.
            if (!preview.NewAccount.Allowed)
            {
                return "This sign-in can't create a new Cloud account.";
            }

            if (preview.NewAccount.AllowedAt is { } nextAllowed)
            {
                return "This sign-in has started over too often lately, so a new account " +
                    "is possible from " + Day(nextAllowed) + ".";
            }
            return "Or choose Start a new account for an empty one; the old account " +
                "can't be restored after that. After " + Day(preview.ScheduledPurgeAt) +
                ", signing in starts a new account without asking.";
        }
    }

    // Everything the server says it keeps that is not local, in its own words.
    public IReadOnlyList<string> KeptReasons => _preview is null
        ? Array.Empty<string>()
        : _preview.Kept.Where(item => !string.Equals(item.Kind, "local_clips", StringComparison.Ordinal))
            .Select(item => item.Reason)
            .ToArray();

    // The word that deletes: the server supplies one tailored to this account, and a
    // dialog without a preview falls back to the handle, else DELETE.
    public string ConfirmWord => _preview?.ConfirmationPhrase
        ?? (Summary.Username is { Length: > 0 } username ? "@" + username : "DELETE");

    public string TypedText
    {
        get => _typedText;
        set
        {
            if (!SetProperty(ref _typedText, value ?? string.Empty))
            {
                return;
            }

            OnPropertyChanged(nameof(IsTypedMatch));
            OnPropertyChanged(nameof(MatchText));
            OnPropertyChanged(nameof(HasMatchText));
            OnPropertyChanged(nameof(CanDelete));
        }
    }

    // Trimmed and case-insensitive, so autocapitalisation can't turn the word into a
    // mismatch, and the @ is optional because a person still writes a handle one way.
    public bool IsTypedMatch => Matches(_typedText, ConfirmWord);

    internal static bool Matches(string typed, string phrase)
    {
        var expected = phrase.Trim().ToLowerInvariant();
        var word = Normalized(typed ?? string.Empty).Trim().ToLowerInvariant();
        return expected.Length > 0
            && (word == expected || (expected.StartsWith('@') && word == expected[1..]));
    }

    // KC folds compatibility forms together so two spellings of one word match.
    private static string Normalized(string value)
    {
        try
        {
            // For instance, fullwidth Latin letters fold to their plain ASCII forms before the
            // comparison.
            return value.Normalize(NormalizationForm.FormKC);
        }
        catch (ArgumentException)
        {
            return value; // lone surrogate: nothing sensible to normalize, keep what was typed
        }
    }

    /// <summary>
    /// Blank input shows no hint, so the hint appears only once the person starts typing.
    /// </summary>
    public string MatchText => _typedText.Trim().Length == 0 ? string.Empty
        : IsTypedMatch ? "Matches" : "Type " + ConfirmWord + " exactly";

    public bool HasMatchText => MatchText.Length > 0;

    /// <summary>
    /// Falls back to 7 until a preview supplies RestoreDays, then is raised again through
    /// PreviewProperties.
    /// </summary>
    public string UnderstoodText => "I understand my Cloud clips and account data are deleted for good after " +
        (_preview?.RestoreDays ?? 7)
            .ToString(CultureInfo.CurrentCulture) +
        " days unless I sign in and keep the account.";

    public bool Understood
    {
        get => _understood;
        set
        {
            if (!SetProperty(ref _understood, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanDelete));
        }
    }

    /// <summary>
    /// All four conditions must hold. Moving to Running turns this off, which also blocks a second
    /// DeleteAsync while one is in flight.
    /// </summary>
    public bool CanDelete => _step == DeleteAccountStep.Confirm
        && _preview is not null && IsTypedMatch && _understood;

    public string DeleteButtonText => _step == DeleteAccountStep.Running
        ? "Deleting…"
        : "Delete Cloud account";

    public string? ErrorText
    {
        get => _errorText;
        private set
        {
            if (!SetProperty(ref _errorText, value))
            {
                return;
            }

            // IsLoadFailed reads HasError, so it has to be raised here as well.
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(IsLoadFailed));
        }
    }
    public bool HasError => !string.IsNullOrEmpty(_errorText);

    public DateTimeOffset? DueAt => _result?.ScheduledPurgeAt;

    public string DueText
    {
        get
        {
            var result = _result;
            return result is null
                ? string.Empty
                : "Your clips are off the web. Everything is deleted for good on " + Day(result.ScheduledPurgeAt) + ".";
        }
    }

    public string HandleHoldText
    {
        get
        {
            var result = _result;
            if (result is null)
            {
                return string.Empty;
            }

            // The keep-by day is RestoreUntil when the server sends one, else the purge day.
            var keepBy = Day(result.RestoreUntil ?? result.ScheduledPurgeAt);
            var text = $"Changed your mind? Sign in again before {keepBy} and choose " +
                $"Keep my account to get your clips and profile back. " +
                $"Or choose Start a new account then, or sign in after {keepBy}, for a new, empty account.";
            return Summary.Username is { Length: > 0 } ? text + " @" + Summary.Username + " stays reserved for your sign-in for a year." : text;
        }
    }

    public void Continue()
    {
        if (_step != DeleteAccountStep.Explain)
        {
            return;
        }

        ErrorText = null;
        Step = DeleteAccountStep.Confirm;
    }

    /// <summary>
    /// The typed text and the ticked box are kept, so going forward again needs no retyping.
    /// </summary>
    public void Back()
    {
        if (_step != DeleteAccountStep.Confirm)
        {
            return;
        }

        ErrorText = null;
        Step = DeleteAccountStep.Explain;
    }

    // Deletes, once. The confirmation token is short-lived, so if it has aged out while
    // the person reads, the details are fetched again before sending.
    public async Task<bool> DeleteAsync(CancellationToken cancellationToken = default)
    {
        if (!CanDelete)
        {
            return false;
        }

        ErrorText = null;
        // Moving to Running before any await disables editing and the button while requests are in
        // flight.
        Step = DeleteAccountStep.Running;
        try
        {
            // The word sent is the one the box holds right now.
            if (_preview!.ConfirmationExpiresAt - _time.GetUtcNow() < PreviewMargin)
            {
                // The preview is renewed when less than PreviewMargin of life is left: a token
                // with 20 seconds left is refetched, one with 40 is sent as is. A refetch can
                // change ConfirmWord, which is why SendAsync checks the typed text again.
                Preview = await _loadPreview(cancellationToken);
            }
            CloudAccountDeletion result;
            try
            {
                result = await SendAsync(cancellationToken);
            }
            catch (FlashbackCloudClient.CloudRequestException expired)
                when (expired.Code == ConfirmationExpiredCode)
            {
                // Only one retry happens. A second expired code from this send escapes to the
                // outer catch.
                Preview = await _loadPreview(cancellationToken);
                result = await SendAsync(cancellationToken);
            }

            // The result is stored and its texts raised before Step becomes Done, so the Done
            // screen shows them at once.
            _result = result;
            OnPropertyChanged(nameof(DueAt));
            OnPropertyChanged(nameof(DueText));
            OnPropertyChanged(nameof(HandleHoldText));
            Step = DeleteAccountStep.Done;
            return true;
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            // Describe names the current ConfirmWord, which a refetch may have changed. Returning
            // to Confirm keeps the input, so a further attempt reuses the same idempotency key.
            ErrorText = Describe(exception, ConfirmWord);
            Step = DeleteAccountStep.Confirm;
            return false;
        }
    }

    private Task<CloudAccountDeletion> SendAsync(CancellationToken cancellationToken)
    {
        // Rechecked because a refetched preview may carry a different phrase. The mismatch code
        // lets Describe produce its sentence naming the word.
        if (!IsTypedMatch)
        {
            throw new FlashbackCloudClient.CloudRequestException(
                HttpStatusCode.BadRequest,
                "Type " + ConfirmWord + " to confirm.",
                ConfirmationMismatchCode,
                null,
                null);
        }

        // Trimmed to match the server, which strips before comparing, and so a trailing
        // space never reads as a typo.
        return _delete(
            new CloudDeletionConfirmation(_preview!.ConfirmationToken, _typedText.Trim(), _idempotencyKey),
            cancellationToken);
    }

    // `phrase` is the word that just failed, so the sentence can name it.
    internal static string Describe(Exception exception, string phrase) => exception switch
    {
        FlashbackCloudClient.CloudRequestException { Code: BillingUnavailableCode } => BillingUnavailableText,
        FlashbackCloudClient.CloudRequestException { Code: ConfirmationMismatchCode }
            => "That doesn't match " + phrase + ". Nothing was deleted.",
        FlashbackCloudClient.CloudRequestException { Code: ConfirmationExpiredCode }
            => "The deletion details expired. Nothing was deleted. Close this window and open it again.",
        FlashbackCloudClient.CloudRequestException { Code: AccountUnavailableCode }
            => "This Cloud account isn't available, so nothing was deleted here. " +
                "If you already asked to delete it, it's being deleted.",
        OperationCanceledException => "Deleting was stopped before it finished. Nothing was deleted.",
        _ => CloudViewModel.FriendlyMessage(
            exception,
            "Your Cloud account couldn't be deleted. Nothing was deleted. Try again."),
    };

    /// <summary>
    /// The plural is formed by appending "s", with current-culture grouping. So 1 gives "1 clip", 0
    /// gives "0 clips", 1200 in an English culture gives "1,200 clips", and "friend request"
    /// becomes "friend requests".
    /// </summary>
    private static string Count(int value, string one) => value == 1
        ? $"1 {one}"
        : $"{value.ToString("N0", CultureInfo.CurrentCulture)} {one}s";

    /// <summary>
    /// Converted to local time, then shown as weekday, month name and day with no year.
    /// </summary>
    private static string Day(DateTimeOffset value) => value.ToLocalTime()
        .ToString("dddd, MMMM d", CultureInfo.CurrentCulture);

    // A preview with less life than this is renewed before Delete runs.
    private static readonly TimeSpan PreviewMargin = TimeSpan.FromSeconds(30);

    // Every screen-shaped name above, raised whenever the preview changes.
    private static readonly string[] PreviewProperties =
    [
        nameof(ConfirmWord), nameof(IsTypedMatch), nameof(MatchText), nameof(HasMatchText),
        nameof(CanDelete), nameof(ClipsText), nameof(StorageText), nameof(HasScreenshots),
        nameof(ScreenshotsText), nameof(HasProfile), nameof(FriendsText), nameof(DeletedMediaText),
        nameof(HasUploads), nameof(UploadsText), nameof(DeletedProfileText), nameof(DeletedSocialText),
        nameof(RightAwayText), nameof(PlanWhenText), nameof(PurgeText), nameof(KeepAccountText),
        nameof(StartOverText), nameof(KeptReasons), nameof(UnderstoodText),
    ];
}
