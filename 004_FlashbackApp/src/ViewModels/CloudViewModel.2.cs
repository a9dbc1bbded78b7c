/*
 * Derives the cloud panel's display state from the account, policy, social and upload fields:
 * which actions are enabled, what each plan card offers, and the sentences shown for
 * subscriptions, grants and paused uploads. Most members are getters that recompute on every read.
 * The setters for the busy, transfer, pending-upload, progress, status and error values store
 * state and raise change notifications for the derived properties that depend on them, so bindings
 * refresh. Plan decisions go through the static helpers FindPlan, AllowsPlanOverGrant and
 * DescribeUnavailablePlan, which DescribePlanChoice and PlanOption consult in a fixed order of
 * priority. Two separate flags, one for actions and one for uploads, combine into IsBusy.
 */
using System.Globalization;
using System.Windows;
using Flashback.App.Cloud;
using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

public sealed partial class CloudViewModel : ObservableObject, IDisposable
{
    /// <summary>The notice's reason, ready to show when it has one.</summary>
    public string? NoticeReasonText
    {
        get
        {
            // The text is null when there is no notice, no category, or DescribeReason has no
            // wording for the category, and HasNoticeReason then hides the line.
            var category = CurrentNotice?.ReasonCategory;
            return category is not null && CloudModerationNotices.DescribeReason(category) is { } reason
                ? "Reason: " + reason
                : null;
        }
    }

    /// <summary>
    /// Follows NoticeReasonText, so it is false in each of the three null cases above.
    /// </summary>
    public bool HasNoticeReason => NoticeReasonText is not null;

    /// <summary>
    /// The badge shows only for a positive count, and the private count below is already clamped on
    /// the fallback path.
    /// </summary>
    public bool HasPendingFriendRequests => PendingFriendRequests > 0;

    /// <summary>
    /// Counts from 0 to 98 are shown as they are in the current culture; 99 and above read "99+",
    /// so exactly 99 also shows "99+".
    /// </summary>
    public string PendingFriendRequestsText =>
        PendingFriendRequests < 99
            ? PendingFriendRequests.ToString(CultureInfo.CurrentCulture)
            : "99+";

    /// <summary>
    /// The social service's count wins whenever it gives one. Otherwise the account's count is used
    /// only while signed in with social allowed by the policy, and a negative value is raised to 0,
    /// so -3 shows no badge.
    /// </summary>
    private int PendingFriendRequests => _social?.PendingFriendRequests ??
        (IsSignedIn && _policy?.AllowsSocial() == true
            ? Math.Max(0, _account?.PendingFriendRequests ?? 0)
            : 0);

    public CloudAccount? Account => _account;
    public CloudPolicy? Policy => _policy;
    public bool IsFeatureAvailable => _isFeatureAvailable;
    public bool IsComingSoon => !IsFeatureAvailable;
    public bool IsInitialized => _initialized;
    /// <summary>
    /// Both IsSignedIn and IsSignedOut require the feature, so with it off both are false, even if
    /// an account is held, and neither state's UI shows.
    /// </summary>
    public bool IsSignedIn => IsFeatureAvailable && _account is not null;
    public bool IsSignedOut => IsFeatureAvailable && !IsSignedIn;
    public bool HasClips => _clips.Count > 0;
    public bool HasNoClips => !HasClips;
    /// <summary>
    /// Connecting needs a loaded policy as well as an idle view.
    /// </summary>
    public bool CanConnect => IsFeatureAvailable && !IsBusy && Policy is not null;
    /// <summary>
    /// Retry is offered only before initialization has completed and after an error was recorded;
    /// the LastError and busy setters raise this property.
    /// </summary>
    public bool CanRetryConnection => IsFeatureAvailable && !IsBusy && !_initialized && HasError;

    /// <summary>
    /// Uses the combined IsBusy, so these actions wait for uploads as well.
    /// </summary>
    public bool CanUseAccountActions => IsSignedIn && !IsBusy;

    /// <summary>
    /// Checks only the action flag, so billing stays usable while an upload runs.
    /// </summary>
    public bool CanManageBilling =>
        IsSignedIn && Account?.CanManageBilling == true && !_isActionBusy;

    /// <summary>
    /// With no subscription any plan may be chosen; with one, AllowsNewPlan requires it to be no
    /// longer live and not under a dispute hold.
    /// </summary>
    public bool CanChoosePlan =>
        IsSignedIn
        && Policy?.BillingEnabled == true
        && !_isActionBusy
        && (Account?.Subscription is not { } account || AllowsNewPlan(account));

    /// <summary>
    /// The server must advertise the "plan-change" capability for in-place switching.
    /// </summary>
    public bool SupportsPlanChange => Policy?.Supports("plan-change") == true;

    /// <summary>
    /// An in-place switch needs an active or trialing subscription with no hold and no pending
    /// cancellation, and never applies to the owner.
    /// </summary>
    public bool CanChangePlan =>
        IsSignedIn
        && Policy?.BillingEnabled == true
        && SupportsPlanChange
        && !_isActionBusy
        && !IsOwnerAccount
        && Account?.Subscription is { Status: "active" or "trialing" } subscription
        && subscription.Hold == null
        && subscription.CancelAtPeriodEnd != true;

    /// <summary>Whether a switch to the named paid plan can start right now.</summary>
    public bool CanChangeTo(string planId) =>
        CanChangePlan && PlanOptions.Any(option =>
            option.ChangesPlan && string.Equals(option.Id, planId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Like billing, export ignores the upload flag.
    /// </summary>
    public bool CanExportData => IsSignedIn && !_isActionBusy;
    /// <summary>
    /// True when the upload flag is what makes IsBusy block the account actions.
    /// </summary>
    public bool AreAccountActionsHeldForUpload => IsSignedIn && _isUploadBusy;

    /// <summary>
    /// Each per-plan flag adds the grant check to the general CanChoosePlan gate.
    /// </summary>
    public bool CanChoosePlus => CanChoose("plus");
    public bool CanChoosePro => CanChoose("pro");
    public bool CanChooseCreator => CanChoose("creator");
    /// <summary>
    /// Null unless a grant blocks this plan, in which case it explains why.
    /// </summary>
    public string? PlusPlanToolTip =>
        DescribeUnavailablePlan(Policy, Account?.Grant, "plus");

    public string? ProPlanToolTip =>
        DescribeUnavailablePlan(Policy, Account?.Grant, "pro");

    public string? CreatorPlanToolTip =>
        DescribeUnavailablePlan(Policy, Account?.Grant, "creator");

    /// <summary>Whether the signed-in account's grant marks it as the owner, which is never billed.</summary>
    public bool IsOwnerAccount => Account?.Grant?.IsOwner == true;

    /// <summary>The grant an admin gave this account, for the header and the choice note.
    /// Null for the owner and when there is no grant.</summary>
    public CloudGrant? ComplimentaryGrant =>
        Account?.Grant is { IsOwner: false } grant ? grant : null;

    /// <summary>
    /// Both gates must pass: the account may choose plans at all, and the grant does not outrank
    /// this plan.
    /// </summary>
    public bool CanChoose(string planId)
    {
        return CanChoosePlan && AllowsPlanOverGrant(Policy, Account?.Grant, planId);
    }

    /// <summary>A plan can be chosen over a grant unless the grant is the owner's or the chosen
    /// plan holds less storage than the granted one.</summary>
    internal static bool AllowsPlanOverGrant(CloudPolicy? policy, CloudGrant? grant, string planId)
    {
        // Without a grant nothing restricts the choice.
        if (grant is null)
        {
            return true;
        }

        // The owner is never billed, so no plan may be chosen over its grant.
        if (grant.IsOwner)
        {
            return false;
        }

        // Either lookup can be null for a missing policy or an unknown id.
        var chosen = FindPlan(policy, planId);
        var granted = FindPlan(policy, grant.Plan);
        // An unknown plan on either side allows the choice. Otherwise the chosen quota must be at
        // least the granted one: with a grant of 100 and a chosen 50 the result is false, and
        // equal quotas pass.
        return chosen is null || granted is null || chosen.QuotaBytes >= granted.QuotaBytes;
    }

    /// <summary>
    /// Returns text only when a grant blocks the plan: the owner note for the owner, the "already
    /// includes more storage" sentence when AllowsPlanOverGrant fails, otherwise null. Without a
    /// grant the result is always null.
    /// </summary>
    internal static string? DescribeUnavailablePlan(
        CloudPolicy? policy, CloudGrant? grant, string planId)
    {
        if (grant is not null)
        {
            return grant.IsOwner
                ? OwnerPlanText
                : AllowsPlanOverGrant(policy, grant, planId)
                    ? null
                    : $"Your complimentary {PlanDisplayName(policy, grant.Plan)} plan already includes more storage.";
        }

        return null;
    }

    /// <summary>
    /// Takes the first plan whose id matches ignoring case; a null policy gives null.
    /// </summary>
    private static CloudPlan? FindPlan(CloudPolicy? policy, string planId) =>
        policy?.Plans.FirstOrDefault(candidate => string.Equals(candidate.Id, planId, StringComparison.OrdinalIgnoreCase));

    /// <summary>The plan's advertised name, falling back to a tidied-up id.</summary>
    private static string PlanDisplayName(CloudPolicy? policy, string planId)
    {
        // With no configured name the id is capitalized, so "creator" becomes "Creator"; an empty
        // id is returned unchanged, which avoids indexing an empty string.
        var name = FindPlan(policy, planId)?.Name;
        return string.IsNullOrEmpty(name)
            ? planId.Length > 0
                ? char.ToUpperInvariant(planId[0]) + planId[1..]
                : planId
            : name;
    }

    /// <summary>
    /// A new upload needs no held-back upload and an idle host; the host check also covers
    /// transfers this view did not start.
    /// </summary>
    public bool CanStartUpload =>
        IsSignedIn && !IsBusy && !HasPendingUpload && Policy?.Availability?.UploadsEnabled == true
        && !_host.IsTransferring;

    /// <summary>
    /// Resuming additionally requires the held-back upload not to be blocked by its recorded owner.
    /// </summary>
    public bool CanResumeUpload =>
        IsSignedIn && !IsBusy && HasPendingUpload && PendingUploadBlockedText is null
        && Policy?.Availability?.UploadsEnabled == true && !_host.IsTransferring;

    /// <summary>True while the host is sending an upload that this view did not start, such as
    /// an automatic one.</summary>
    public bool IsBackgroundUploadRunning => _host.IsTransferring && !IsTransferring;

    /// <summary>Why a held-back upload cannot be resumed, or null when it can be. A back-burner
    /// whose file was recorded with a blank account id - one started before this version - is
    /// refused rather than handed to whichever account signs in.</summary>
    private string? PendingUploadBlockedText =>
        HasPendingUpload && _pendingUploadAccountId is { } owner
            ? owner.Length == 0
                ? "This paused upload is from an older version of Flashback and can't be resumed. Discard it, then upload again from your original."
                : PendingUploadBelongsToAnotherAccount
                    ? "This paused upload belongs to another Cloud account. Sign in to that account to resume it, or discard it and upload again from your original."
                    : null
            : null;

    /// <summary>
    /// Needs a non-empty recorded owner and a signed-in account, compared case-sensitively. Signed
    /// out, or with no recorded owner, this is false.
    /// </summary>
    private bool PendingUploadBelongsToAnotherAccount =>
        HasPendingUpload
        && _pendingUploadAccountId is { Length: > 0 } owner
        && _account is not null
        && !string.Equals(owner, _account.Id, StringComparison.Ordinal);

    /// <summary>
    /// Discarding is refused while the host transfers anything, background uploads included.
    /// </summary>
    public bool CanDiscardUpload => !IsBusy && HasPendingUpload && !_host.IsTransferring;

    /// <summary>
    /// Screenshot uploads need the feature available and a policy that accepts images.
    /// </summary>
    public bool SupportsScreenshotUploads => IsFeatureAvailable && _policy?.AcceptsImageUploads() == true;

    /// <summary>
    /// Both hint texts switch on the same screenshot capability.
    /// </summary>
    public string UploadHintText => SupportsScreenshotUploads
        ? "Upload from the cloud button on any video or screenshot in Library."
        : "Upload from the cloud button on any video in Library.";

    public string NoClipsText => SupportsScreenshotUploads
        ? "Open Library and press the cloud button on a clip or screenshot, or choose Upload to Cloud from its More menu. Flashback walks you through naming and uploading."
        : "Open Library and press the cloud button on a clip, or choose Upload to Cloud from its More menu. Flashback walks you through naming and uploading.";

    /// <summary>
    /// The header shows the coming-soon line whenever the feature is unavailable.
    /// </summary>
    public string HeaderText => IsComingSoon
        ? "A lightweight sharing experience is being prepared for a future release."
        : "Share clips with one clean link. Uploads never replace the original on your PC.";

    /// <summary>
    /// Reads the OR of both flags, but the setter writes only the action flag, leaving the upload
    /// flag untouched.
    /// </summary>
    public bool IsBusy
    {
        get => _isActionBusy || _isUploadBusy;
        private set => SetBusy(ref _isActionBusy, value);
    }

    private void SetUploadBusy(bool value) => SetBusy(ref _isUploadBusy, value);

    /// <summary>
    /// Shared by both flags so that IsBusy notifications fire only when the combined value flips.
    /// </summary>
    private void SetBusy(ref bool field, bool value)
    {
        // An unchanged flag raises nothing at all.
        if (field == value)
        {
            return;
        }
        // Captured before the write so the old and new combined values can be compared. Example:
        // with the upload flag true, setting the action flag raises no IsBusy change, but the
        // action state below is still refreshed.
        var previous = IsBusy;
        field = value;
        if (previous != IsBusy)
        {
            OnPropertyChanged(nameof(IsBusy));
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(CanRetryConnection));
            OnPropertyChanged(nameof(AvailabilityText));
        }

        // Always runs after a real flag change, because several action gates read one flag and not
        // the combined value.
        RaiseActionStateChanged();
    }

    public bool IsSigningIn { get => _isSigningIn; private set => SetProperty(ref _isSigningIn, value); }
    /// <summary>
    /// A change in this view's own transfer flag refreshes the queue texts.
    /// </summary>
    public bool IsTransferring
    {
        get => _isTransferring;
        private set
        {
            if (SetProperty(ref _isTransferring, value))
            {
                RaiseQueueChanged();
            }
        }
    }

    public bool HasPendingUpload
    {
        get => _hasPendingUpload;
        private set
        {
            // An unchanged value skips both refreshes.
            if (!SetProperty(ref _hasPendingUpload, value))
            {
                return;
            }
            // The pending flag feeds both the queue display and the upload and discard gates.
            RaiseQueueChanged();
            RaiseActionStateChanged();
        }
    }

    public double ProgressPercent
    {
        get => _progressPercent;
        private set
        {
            // The value is clamped before it is stored, so 104.7 is stored as 100 and -2 as 0;
            // only an actual change raises the text properties.
            if (SetProperty(ref _progressPercent, Math.Clamp(value, 0, 100)))
            {
                // The queue summary and the percentage text both derive from the progress value.
                OnPropertyChanged(nameof(QueueSummaryText));
                OnPropertyChanged(nameof(ProgressPercentText));
            }
        }
    }

    public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            // QueueStatusLine compares StatusText, so every change refreshes the queue.
            if (SetProperty(ref _statusText, value))
            {
                RaiseQueueChanged();
            }
        }
    }

    public ClipItem? UploadingClip
    {
        get => _uploadingClip;
        private set
        {
            // Only a real change raises the dependent flag.
            if (SetProperty(ref _uploadingClip, value))
            {
                OnPropertyChanged(nameof(HasUploadingClip));
            }
        }
    }

    public bool HasUploadingClip => _uploadingClip is not null;

    /// <summary>The name under the upload card's thumbnail, kept past the end of a run so a
    /// failed or interrupted upload still shows what it was for.</summary>
    public string UploadingTitleText =>
        string.IsNullOrWhiteSpace(_uploadingTitle) ? "Your clip" : _uploadingTitle;

    /// <summary>
    /// The title field has no notifying setter, so its text property is raised by hand after the
    /// clip is set.
    /// </summary>
    private void SetUploading(ClipItem? clip, string title)
    {
        UploadingClip = clip;
        _uploadingTitle = title;
        OnPropertyChanged(nameof(UploadingTitleText));
    }

    /// <summary>The upload percentage, for the run's progress bar.</summary>
    public string ProgressPercentText =>
        Math.Floor(ProgressPercent).ToString("0", CultureInfo.CurrentCulture) + "%";

    /// <summary>The queue's current status, when there is one worth showing as its own line.
    /// Null while the status merely repeats what the upload card and the header already say.</summary>
    public string? QueueStatusLine =>
        !IsTransferring
        && !IsBackgroundUploadRunning
        && !string.IsNullOrWhiteSpace(StatusText)
        && !string.Equals(StatusText, IdleStatusText, StringComparison.Ordinal)
        && !string.Equals(StatusText, UploadingStatusText, StringComparison.Ordinal)
        && !string.Equals(StatusText, BackgroundUploadText, StringComparison.Ordinal)
            ? StatusText
            : null;

    /// <summary>
    /// Follows QueueStatusLine.
    /// </summary>
    public bool HasQueueStatusLine => QueueStatusLine is not null;

    /// <summary>True when the queue has nothing to show at all, and its empty state should
    /// take the place of the status line.</summary>
    public bool IsQueueEmpty => !IsTransferring && !IsBackgroundUploadRunning && !HasPendingUpload;

    public string? LastError
    {
        get => _lastError;
        private set
        {
            // The error drives three derived properties, raised only when the value actually
            // changes.
            if (SetProperty(ref _lastError, value))
            {
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(CanRetryConnection));
                OnPropertyChanged(nameof(AvailabilityText));
            }
        }
    }

    /// <summary>
    /// Whitespace-only errors count as no error.
    /// </summary>
    public bool HasError => !string.IsNullOrWhiteSpace(LastError);
    /// <summary>
    /// Signed out shows "Not connected".
    /// </summary>
    public string DisplayName => Account?.DisplayName ?? "Not connected";

    /// <summary>The account's profile letter, taken from its display name.</summary>
    public string DisplayInitial => CloudClipCardViewModel.Initial(Account?.DisplayName, null);

    /// <summary>
    /// CurrentPlan may be null, which shows "No plan".
    /// </summary>
    public string PlanName => CurrentPlan?.Name ?? "No plan";
    /// <summary>
    /// A plan counts as paid only with a positive quota, so a zero-quota plan reads as no plan.
    /// </summary>
    public bool HasPaidPlan => CurrentPlan is { QuotaBytes: > 0 };
    /// <summary>
    /// Relies on the subscription's own IsLive flag.
    /// </summary>
    public bool HasLiveSubscription => Account?.Subscription?.IsLive == true;

    /// <summary>True while a payment dispute holds the subscription.</summary>
    public bool HasDisputeHold => Account?.Subscription?.Hold == "dispute";

    /// <summary>The plan name plus how long it lasts, for the header: "Creator plan · ends on May 12",
    /// or for a granted plan "Plus plan · complimentary until June 1". "No plan" without a paid plan.</summary>
    public string PlanLabel =>
        !HasPaidPlan
            ? "No plan"
            : Account?.Grant is not { } grant || !string.Equals(grant.Plan, Account.Plan, StringComparison.OrdinalIgnoreCase)
                ? PlanEndsText is { } ends ? $"{PlanName} plan · {ends}" : $"{PlanName} plan"
                : $"{PlanName} plan · {FormatGrant(grant)}";

    /// <summary>When a subscription that is set to end stops, or null while it renews - "ends
    /// on May 12".</summary>
    public string? PlanEndsText => FormatPlanEnds(Account?.Subscription);

    /// <summary>The plan's subscription status and renewal date, shown directly below the plan name.</summary>
    public string PlanChoiceText =>
        DescribePlanChoice(Account?.Subscription, PlanName, BillingStatusText, Account?.Grant, Policy);

    /// <summary>A grant, for the header: "owner account", "complimentary until May 12" with an
    /// end, or "complimentary" with none.</summary>
    internal static string FormatGrant(CloudGrant grant) =>
        grant is not null && grant.IsOwner
            ? "owner account"
            : "complimentary" + (grant?.ExpiresAt is { } expiresAt
                ? " until " + expiresAt.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)
                : "");

    /// <summary>A new plan can be chosen only over a subscription that is no longer live and not
    /// held by a payment dispute.</summary>
    internal static bool AllowsNewPlan(CloudSubscription subscription) =>
        !subscription.IsLive && subscription.Hold != "dispute";

    /// <summary>The sentence shown after a billing change: when the plan ends, or that it is
    /// active and what can be uploaded.</summary>
    internal static string DescribeBillingChange(
        CloudSubscription? subscription, string planName, bool screenshots)
    {
        // A pending cancellation with a known end date gives the dated wording.
        if (FormatPlanEnds(subscription) is { } ends)
        {
            return $"Cloud {planName} {ends} and won't renew. Uploads keep working until then.";
        }

        // Cancellation set but no end date known falls back to undated wording.
        if (subscription?.CancelAtPeriodEnd == true)
        {
            return $"Cloud {planName} is set to end and won't renew. Uploads keep working until then.";
        }

        // A renewing plan names what can be uploaded, based on screenshot support.
        return screenshots
            ? $"Cloud {planName} is active. Upload any video or screenshot from Library."
            : $"Cloud {planName} is active. Upload any video from Library.";
    }

    /// <summary>
    /// Both conditions are required; a renewing subscription or one with no end date gives null.
    /// </summary>
    internal static string? FormatPlanEnds(CloudSubscription? subscription)
    {
        if (subscription is { CancelAtPeriodEnd: true, EndsAt: { } endsAt })
        {
            // Converted to local time and shown as month and day without a year.
            return "ends on " + endsAt.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture);
        }

        return null;
    }

    /// <summary>
    /// The checks run in a fixed order, so the first match wins: owner, no subscription, dispute,
    /// failed payment, incomplete payment, not live, ending, then live and renewing. A disputed
    /// subscription that is also past due shows the dispute text.
    /// </summary>
    internal static string DescribePlanChoice(
        CloudSubscription? subscription,
        string planName,
        string fallback,
        CloudGrant? grant = null,
        CloudPolicy? policy = null)
    {
        if (grant is { IsOwner: true })
        {
            return "This is the owner account. Cloud is included and is never billed.";
        }

        // Without a subscription a grant is described; otherwise the caller's fallback text is
        // shown.
        if (subscription is null)
        {
            return grant is not null
                ? DescribeComplimentaryChoice(grant, policy)
                : fallback;
        }

        if (subscription.Hold == "dispute")
        {
            return "A payment dispute is open. Contact support.";
        }

        if (subscription.Status is "past_due" or "unpaid")
        {
            return "Your last payment didn't go through. Update your card in Manage billing.";
        }

        if (subscription.Status == "incomplete")
        {
            return "Your payment is still being confirmed. This page updates on its own.";
        }

        // A subscription that has lapsed is treated like having none.
        if (!subscription.IsLive)
        {
            return grant is not null
                ? DescribeComplimentaryChoice(grant, policy)
                : fallback;
        }

        if (FormatPlanEnds(subscription) is { } ends)
        {
            return $"Your plan: {planName} · {ends}";
        }

        // Switching right away is promised only when billing is open and the server supports plan
        // changes.
        return policy is { BillingEnabled: true } && policy.Supports("plan-change")
            ? $"Your plan: {planName} · choose another plan to switch right away"
            : $"Your plan: {planName} · to change plans, cancel in Manage billing and choose the new plan when this one ends";
    }

    private static string DescribeComplimentaryChoice(CloudGrant grant, CloudPolicy? policy)
    {
        // Uses the display name, so an unnamed plan still reads well.
        var plan = PlanDisplayName(policy, grant.Plan);
        // Empty when the grant has no expiry, giving "complimentary" with no end.
        var until = grant.ExpiresAt is { } expiresAt
            ? " until " + expiresAt.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)
            : "";
        // With billing closed, no offer to pay is added; a null policy does not match this pattern
        // and goes on.
        if (policy is { BillingEnabled: false })
        {
            return $"Your {plan} plan is complimentary{until}.";
        }

        // Null when the policy is missing or does not know the granted plan.
        var granted = FindPlan(policy, grant.Plan);
        // An unknown granted plan assumes larger plans exist unless it is "creator". Otherwise any
        // plan with a strictly larger quota counts; granted being non-null means the policy was
        // found, which backs the null-forgiving access.
        var more = granted is null
            ? !string.Equals(grant.Plan, "creator", StringComparison.OrdinalIgnoreCase)
            : policy!.Plans.Any(paidPlan => paidPlan.QuotaBytes > granted.QuotaBytes);
        return $"Your {plan} plan is complimentary{until}. " +
            $"You can pay for {plan}{(more ? " or a larger plan" : "")} at any time; the complimentary plan then ends.";
    }

    /// <summary>
    /// Each limits text is empty for an unknown or zero-quota plan.
    /// </summary>
    public string PlusPlanLimitsText => FormatPlanLimits("plus");
    public string ProPlanLimitsText => FormatPlanLimits("pro");
    public string CreatorPlanLimitsText => FormatPlanLimits("creator");
    public bool IsPlusCurrent => IsCurrentPlanId("plus");
    public bool IsProCurrent => IsCurrentPlanId("pro");
    public bool IsCreatorCurrent => IsCurrentPlanId("creator");

    /// <summary>
    /// A zero-quota current plan never marks a card as current.
    /// </summary>
    private bool IsCurrentPlanId(string planId) =>
        HasPaidPlan && string.Equals(CurrentPlan?.Id, planId, StringComparison.OrdinalIgnoreCase);

    private string FormatPlanLimits(string planId)
    {
        var plan = FindPlan(Policy, planId);
        if (plan is null || plan.QuotaBytes <= 0)
        {
            return string.Empty;
        }

        // Counts use the N0 format, so 10000 clips shows with a group separator in cultures that
        // use one.
        return $"{CloudClip.FormatBytes(plan.QuotaBytes)} storage · {CloudClip.FormatBytes(plan.DailyUploadBytes)} a day · files up to {CloudClip.FormatBytes(plan.MaxFileBytes)} · {plan.MaxClips:N0} clips";
    }

    /// <summary>The three plans shown in the upgrade notice.</summary>
    public IReadOnlyList<CloudPlanOption> PlanOptions =>
        new[]
        {
            PlanOption("plus", "Plus", 299),
            PlanOption("pro", "Pro", 699),
            PlanOption("creator", "Creator", 1299)
        };

    /// <summary>
    /// Builds one card, and the order of checks decides which message wins: current plan, owner,
    /// closed billing, dispute, failed payment, incomplete payment, grant block, no live
    /// subscription, refund hold, paused, no plan-change support, pending cancellation, then
    /// upgrade or downgrade.
    /// </summary>
    private CloudPlanOption PlanOption(string planId, string fallbackName, int fallbackCents)
    {
        var plan = FindPlan(Policy, planId);
        // A missing plan or a non-positive price uses the fallback cents.
        var cents = plan is { PriceCents: > 0 } ? plan.PriceCents : fallbackCents;
        // A configured name is the plan's real name; blank ones fall back to natural wording.
        var name = string.IsNullOrWhiteSpace(plan?.Name) ? fallbackName : plan.Name;
        // Without a positive quota the card shows no spec lines.
        var specs = plan is { QuotaBytes: > 0 }
            ? new[]
            {
                CloudClip.FormatBytes(plan.QuotaBytes) + " storage",
                CloudClip.FormatBytes(plan.DailyUploadBytes) + " a day",
                "Files up to " + CloudClip.FormatBytes(plan.MaxFileBytes),
                plan.MaxClips.ToString("N0", CultureInfo.CurrentCulture) + " clips"
            }
            : Array.Empty<string>();
        // Cents become dollars with the invariant culture, so 299 becomes "$2.99" with a dot in
        // every locale.
        var price = "$" + (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        // The current plan is checked first, so even an owner or a closed billing state still
        // marks it as current.
        if (IsCurrentPlanId(planId))
        {
            return new CloudPlanOption(planId, name, price, specs, CloudPlanAction.Current, null);
        }

        if (IsOwnerAccount)
        {
            // An owner account is never billed, so no plan can be chosen here; the note shows
            // beside the plan instead of a button.
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.None, null, OwnerPlanText);
        }

        var subscription = Account?.Subscription;
        // Read once here; several later branches depend on it.
        var hasLiveSubscription = subscription?.IsLive == true;

        // With billing closed no plan can be started or switched; a live subscription is told
        // that switching is paused.
        if (Policy?.BillingEnabled != true)
        {
            // The label tells a live subscriber that switching is paused; others see that billing
            // opens later.
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.Closed,
                hasLiveSubscription ? "Switching paused" : "Opens soon", null);
        }

        // A dispute hold outranks every payment status.
        if (subscription?.Hold == "dispute")
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.None, null,
                "A payment dispute is open.");
        }

        // A failed payment sends the user to billing rather than blocking outright.
        if (subscription?.Status is "past_due" or "unpaid")
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.Billing, "Update card", null,
                "Your last payment didn't go through. Update your card in Billing, then switch plans here.");
        }

        if (subscription?.Status == "incomplete")
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.None, null,
                "Your payment is still being confirmed.");
        }

        // Grant blocks are checked after the payment states, so payment problems are reported
        // first.
        if (DescribeUnavailablePlan(Policy, Account?.Grant, planId) is { } complimentaryChoice)
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.None, null, complimentaryChoice);
        }

        // Without a live subscription every plan can be chosen; "pro" becomes the primary choice
        // only when no paid plan is held.
        if (!hasLiveSubscription)
        {
            var availableAction = !HasPaidPlan && planId == "pro"
                ? CloudPlanAction.ChoosePrimary
                : CloudPlanAction.Choose;
            return new CloudPlanOption(
                planId, name, price, specs,
                availableAction, "Choose " + name, null);
        }

        // Reaching here means the subscription is live, so it cannot be null.
        if (subscription!.Hold == "refund")
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.None, null,
                "Paid storage is paused after a refund. Contact support to switch.");
        }

        if (subscription.Status == "paused")
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.Billing, "Resume in Billing", null,
                "Your subscription is paused. Resume it in Billing, then switch plans here.");
        }

        // Without in-place switching, the only route is cancelling in billing.
        if (!SupportsPlanChange)
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.Billing, "Open Billing", null,
                "To change plans, cancel this one in Billing, and choose the new plan when it ends.");
        }

        // A plan set to end must renew before it can switch.
        if (subscription.CancelAtPeriodEnd == true)
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.Billing, "Renew to switch", null,
                "Your plan is set to end. Turn renewal back on in Billing, then switch plans here.");
        }

        // An upgrade needs a strictly larger quota, or an unknown plan on either side; equal
        // quotas are treated as a downgrade.
        var isUpgrade = plan is null
            || CurrentPlan is null
            || plan.QuotaBytes > CurrentPlan.QuotaBytes;
        // Only downgrades are checked against stored data; a non-upgrade means plan is non-null,
        // and the granted plan is looked up when a grant exists.
        if (!isUpgrade
            && DescribePlanTooSmall(Account!, plan!, Account?.Grant is { } grant ? FindPlan(Policy, grant.Plan) : null)
            is { } tooSmall)
        {
            return new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.None, null, tooSmall);
        }

        // Upgrades and downgrades differ in label and in how the billing period is settled.
        return isUpgrade
            ? new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.Upgrade, "Upgrade to " + name, null,
                name + " starts now. You pay the prorated difference for the rest of this billing period.")
            : new CloudPlanOption(
                planId, name, price, specs, CloudPlanAction.Downgrade, "Switch to " + name, null,
                name + " starts now. Unused time on your plan is credited to your next bill.");
    }

    /// <summary>The wording for a paid plan the account's storage would not fit in, or null.</summary>
    internal static string? DescribePlanTooSmall(
        CloudAccount account, CloudPlan plan, CloudPlan? granted = null)
    {
        // The effective limit is the larger of the chosen and the granted quota, so choosing 50
        // with a grant of 100 checks against 100.
        var quota = granted is not null && granted.QuotaBytes > plan.QuotaBytes
            ? granted
            : plan;
        // Reserved bytes count with used ones: 40 used plus 15 reserved is 55, which exceeds a
        // quota of 50 and yields the message, while exactly equal fits.
        var used = account.Storage.UsedBytes + account.Storage.ReservedBytes;
        return used <= quota.QuotaBytes
            ? null
            : $"Holds {CloudClip.FormatBytes(quota.QuotaBytes)} and you store {CloudClip.FormatBytes(used)}. Delete cloud clips to switch.";
    }
}
