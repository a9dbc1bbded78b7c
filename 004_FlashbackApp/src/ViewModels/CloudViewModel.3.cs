/*
 * Builds the plan, billing and storage text that the cloud account screens bind to, recomputing
 * every string from Account, Policy, CurrentPlan, HasPaidPlan and the loaded clip list each time
 * it is read. The getters test subscription state in a fixed order and the first match wins: a
 * missing or owner account, then a dispute or refund hold, then a failed payment, then no plan or
 * an over-quota store, then a cancellation at period end, and last the normal renewal. The static
 * builders turn the published policy into checkout and plan-switch terms. They return null when
 * the policy lacks the plan, its renewal rule or a terms version. Dates are shown in local time.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.Linq;
using System.Runtime.Versioning;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Flashback.App.Services;
using Flashback.Infrastructure.Cloud;
using Velopack;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using WpfApplication = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMessageBox = System.Windows.MessageBox;

namespace Flashback.App.ViewModels;

/// <summary>
/// Owns the account/plan state and exposes it to the cloud sections of the UI.
/// </summary>
public sealed partial class CloudViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The note shown with the plan buttons: why a switch can't be made right now, or what a
    /// switch does. Null when there is nothing to say.
    /// </summary>
    public string? PlanPickerNoteText
    {
        get
        {
            // Account is read once into a local, so every check below tests the same account
            // object.
            var account = Account;
            if (account is null)
            {
                return null;
            }

            // Owner accounts get no note at all, whatever their subscription says.
            if (account.Grant?.IsOwner == true)
            {
                return null;
            }

            var subscription = account.Subscription;
            if (subscription is null)
            {
                // A grant is no longer a plan on its own, so a person who has ended up on one
                // has not paid and needs the same choice as anyone else.
                return account.Grant is not null
                    ? DescribeComplimentaryChoice(account.Grant, Policy)
                    : Policy?.BillingEnabled == true ? "Billing opens securely in your browser." : null;
            }

            // A dispute or a failed or incomplete payment hides the note entirely, even when
            // billing is enabled.
            if (subscription.Hold == "dispute"
                || subscription.Status is "past_due" or "unpaid" or "incomplete")
            {
                return null;
            }

            // A subscription that is not live gets the same choice as having none, except that a
            // refund hold hides the note.
            if (!subscription.IsLive)
            {
                return subscription.Hold == "refund" ? null
                    : account.Grant is not null
                        ? DescribeComplimentaryChoice(account.Grant, Policy)
                        : Policy?.BillingEnabled == true ? "Billing opens securely in your browser." : null;
            }

            // Reached only with a live subscription, so the member can still manage billing while
            // plan changes are paused.
            if (Policy?.BillingEnabled != true)
            {
                return "Plan changes are paused for now. Manage billing still works.";
            }

            if (subscription.Hold == "refund")
            {
                return null;
            }

            // Without in-place plan changes, the only route is to cancel and pick a new plan once
            // the current one ends.
            if (!SupportsPlanChange)
            {
                return "To change plans, cancel in Billing. The new plan starts when this one ends.";
            }

            // FormatPlanEnds can return null, and then the sentence drops the end date and the
            // "after it ends" option.
            if (subscription.CancelAtPeriodEnd == true)
            {
                var ends = FormatPlanEnds(account.Subscription);
                return ends is null
                    ? "Your plan is set to end. To switch now, turn renewal back on in Billing, then choose a plan here."
                    : $"Your plan {ends}. To switch now, turn renewal back on in Billing, then choose a plan here. " +
                      "Or choose one after it ends.";
            }

            // The default case: a live subscription with billing on, switching supported and
            // renewal still set.
            return "A switch starts right away. Upgrades charge the prorated difference for the rest of " +
                "this billing period; downgrades credit the unused time to your next bill.";
        }
    }

    public bool HasPlanPickerNote => PlanPickerNoteText != null;

    /// <summary>
    /// The literal names and cents are used only when the policy lacks the plan or its price; with
    /// no policy, Plus reads "Plus · $2.99/month".
    /// </summary>
    public string PlusPlanText => FormatPlanChoice("plus", "Plus", 299);
    public string ProPlanText => FormatPlanChoice("pro", "Pro", 699);
    public string CreatorPlanText => FormatPlanChoice("creator", "Creator", 1299);

    /// <summary>
    /// Looks up the plan by exact Id. A price only counts when it is above zero, and a blank name
    /// falls back independently. So a policy "pro" plan with PriceCents 0 and Name "Pro" still
    /// shows the fallback price, giving "Pro · $6.99/month". Invariant culture keeps the decimal
    /// point a dot.
    /// </summary>
    private string FormatPlanChoice(string planId, string fallbackName, int fallbackCents)
    {
        var plan = Policy?.Plans.FirstOrDefault(candidate => candidate.Id == planId);
        var cents = plan is not null && plan.PriceCents > 0 ? plan.PriceCents : fallbackCents;
        return $"{(string.IsNullOrWhiteSpace(plan?.Name) ? fallbackName : plan!.Name)} · $" +
               $"{(cents / 100m).ToString("0.00", CultureInfo.InvariantCulture)}/month";
    }

    /// <summary>
    /// A quota of zero or less means no plan. Stored bytes then mark a plan that has ended but
    /// still holds clips.
    /// </summary>
    public string StorageText => Account is null ? "Sign in to see cloud storage"
        : Account.Storage.QuotaBytes <= 0
            ? Account.Storage.UsedBytes > 0
                ? $"{CloudClip.FormatBytes(Account.Storage.UsedBytes)} stored · no plan"
                : "Choose a plan to upload clips"
            : $"{CloudClip.FormatBytes(Account.Storage.UsedBytes)} of {CloudClip.FormatBytes(Account.Storage.QuotaBytes)} used";
    /// <summary>
    /// Capped at 100, so 12 GB used of a 10 GB quota reads 100, not 120. A zero quota returns 0 and
    /// skips the division.
    /// </summary>
    public double StoragePercent => Account is not null && Account.Storage.QuotaBytes > 0
        ? Math.Clamp(Account.Storage.UsedBytes * 100d / Account.Storage.QuotaBytes, 0, 100) : 0;

    /// <summary>Why uploads may be paused, as a sentence that names what the member can still do.</summary>
    public string? StorageNoticeText => Account is null ? null
        : BuildStorageNotice(Account, PlanName, DateTimeOffset.UtcNow);

    /// <summary>
    /// Empty and null both count as no notice, so the notice area hides whenever BuildStorageNotice
    /// returns null.
    /// </summary>
    public bool HasStorageNotice => !string.IsNullOrEmpty(StorageNoticeText);

    /// <summary>
    /// Checks the states in priority order: dispute, refund, past due, ended plan, over quota. Only
    /// the first match is returned. The current time is a parameter, so the grace-date comparison
    /// depends only on the arguments.
    /// </summary>
    internal static string? BuildStorageNotice(CloudAccount account, string planName, DateTimeOffset now)
    {
        var subscription = account.Subscription;
        // The removal sentence is built once but only the refund and ended-plan branches use it.
        // Each of them has its own fallback sentence for when no removal date is set.
        var deletionLine = account.Storage.RemovalAfter is DateTimeOffset holdUntil
            ? $" Cloud clips will be removed on {holdUntil.ToLocalTime():MMMM d} unless you subscribe again. " +
                "Clips on this PC aren't affected."
            : null;

        if (subscription.Hold == "dispute")
        {
            return "Paid storage is paused while a payment dispute is open. " +
                "Your cloud clips are kept until it's resolved.";
        }

        if (subscription.Hold == "refund")
        {
            return "The payment for this period was refunded, so paid storage is paused " +
                "until a later period is paid." +
                (deletionLine ?? " Your cloud clips are kept while the subscription continues.");
        }

        // A grace date still in the future gives a deadline to update the card. A past or missing
        // one says storage is already paused.
        if (subscription.Status == "past_due")
        {
            return subscription.GraceUntil is { } grace && grace > now
                ? $"Your last payment didn't go through. Update your card with Manage billing by " +
                    $"{grace.ToLocalTime():MMMM d} to keep paid storage."
                : "Your last payment didn't go through, so paid storage is paused. " +
                    "Update your card with Manage billing to restore it.";
        }

        // A zero quota with data left over means the plan ended and the clips stayed behind.
        if (account.Storage.QuotaBytes <= 0 && account.Storage.UsedBytes > 0)
        {
            return "Your Cloud plan has ended, so new uploads are paused." +
                (deletionLine ?? " Clips on this PC aren't affected.");
        }

        // An over-quota store names the removal date when one is set. Otherwise it only says how
        // to clear the block.
        if (account.Storage.OverQuotaSince is { } since)
        {
            const string cleared = " Remove cloud clips or choose a larger plan to upload again.";
            var trim = account.Storage.RemovalAfter is { } removeBy
                ? $" The oldest cloud clips beyond the plan will be removed on " +
                    $"{removeBy.ToLocalTime():MMMM d} unless you remove some or choose a larger plan."
                : cleared;
            return $"Since {since.ToLocalTime():MMMM d}, this account holds more than the {planName} plan " +
                   $"allows, so new uploads are paused.{trim} Clips on this PC aren't affected.";
        }

        // Null here makes HasStorageNotice false.
        return null;
    }

    /// <summary>
    /// The price, renewal rule and merchant naming a member agrees to, formatted from the same
    /// policy document that published them, so the dialog cannot say something the document and
    /// the Terms page do not. No amount of money is ever typed here.
    /// </summary>
    internal static CloudCheckoutTerms? BuildCheckoutTerms(
        CloudPolicy? policy, string planId, CloudGrant? grant = null)
    {
        // All four must be present: the terms, a plan with this exact Id, a non-blank renewal rule
        // keyed by the same Id, and a non-blank terms version. If any is missing, no terms are
        // shown.
        var terms = policy?.BillingTerms;
        var plan = policy?.Plans.FirstOrDefault(candidate => candidate.Id == planId);
        if (terms is null || plan is null || !terms.Renewal.TryGetValue(planId, out var renewal)
            || string.IsNullOrWhiteSpace(renewal) || string.IsNullOrWhiteSpace(terms.Version))
        {
            return null;
        }

        // Any seller value other than "link" gets the generic processor sentence.
        var merchant = terms.Seller == "link"
            ? "Link (Stripe) sells this subscription, charges your payment method, and sends your receipts. " +
              "Your card statement shows LINK.COM* FLASHBACK."
            : "Stripe processes the payment and sends your receipts.";
        // An owner grant is not treated as complimentary, so owners get neither the notice nor
        // ReplacesComplimentary.
        var comped = grant is not null && !grant.IsOwner;
        var compedNotice = comped
            ? $"Your complimentary {PlanDisplayName(policy, grant!.Plan)} plan ends as soon as this payment goes " +
              "through and doesn't come back if you cancel later. "
            : "";
        // The published version and agreement pass through unchanged. Only the title and detail
        // are composed here.
        return new CloudCheckoutTerms(
            terms.Version,
            $"Subscribe to Cloud {plan.Name}",
            renewal,
            $"{compedNotice}{merchant} Flashback Terms: {terms.TermsUrl}",
            terms.Agreement,
            ReplacesComplimentary: comped);
    }

    /// <summary>
    /// The price and rule a member is shown before a switch, plus the plan change's effect on storage.
    /// </summary>
    internal static CloudCheckoutTerms? BuildPlanChangeTerms(
        CloudPolicy? policy, string planId, string? currentPlanId, DateTimeOffset? paidThrough,
        CloudGrant? grant = null)
    {
        // A switch needs valid checkout terms first, so a null from BuildCheckoutTerms also ends
        // here.
        var checkoutTerms = BuildCheckoutTerms(policy, planId, grant);
        var plan = FindPlan(policy, planId);
        if (checkoutTerms is null || plan is null)
        {
            return null;
        }

        var current = currentPlanId is null ? null : FindPlan(policy, currentPlanId);
        // With no known current plan, every switch is an upgrade. A plan with an equal quota
        // counts as a downgrade and gets the no-charge wording.
        var upgrade = current is null || plan.QuotaBytes > current.QuotaBytes;
        var currentName = current?.Name is { Length: > 0 } name ? name : "your current plan";

        // && binds tighter than ||, so this is true for a non-owner grant or for an unknown
        // current plan. Either way the charge is described as a prorated price, not a difference
        // between two plans.
        var comped = grant is not null && !grant.IsOwner || current is null;
        var debitDescription = comped
            ? $"the prorated price of {plan.Name}, less the unused time on your subscription,"
            : $"the difference between {currentName} and {plan.Name}";
        // The switch shows the plan's full renewal price. Example: PriceCents 699 becomes "$6.99".
        var price = $"${((decimal)plan.PriceCents / 100).ToString("0.00", CultureInfo.InvariantCulture)}";
        // Without a paid-through date, the next bill is described by its period, not by a date.
        var when = paidThrough is { } end ? $"on {end.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)}"
            : "at the end of this billing period";
        var storage = CloudClip.FormatBytes(plan.QuotaBytes);

        // An upgrade charges the prorated amount today and keeps the current plan if that payment
        // fails. A downgrade charges nothing today and turns the unused time into credit.
        var renewal = upgrade
            ? $"{plan.Name} and its {storage} of storage start as soon as you confirm. Today you pay only {debitDescription} " +
              $"for the rest of this billing period, plus any tax, charged to your saved payment method. If that payment doesn't go through, you stay on {currentName}. " +
              $"Your next bill {when} is {price} plus any tax."
            : $"{plan.Name} and its {storage} of storage start as soon as you confirm, and nothing is charged today. " +
              $"The unused time on {currentName} becomes a credit that comes off your next bills, starting {when}, when {plan.Name} renews at {price} plus any tax. " +
              "Every cloud clip you have fits in the new plan.";

        // `with` changes only a copy of the checkout terms. Detail puts the published renewal rule
        // ahead of the merchant and terms text, so the policy's wording still reaches the dialog
        // after Renewal is replaced with the switch-specific rule.
        return checkoutTerms with
        {
            Title = upgrade ? $"Upgrade to Cloud {plan.Name}" : $"Switch to Cloud {plan.Name}",
            Renewal = renewal,
            Detail = $"{checkoutTerms.Renewal} {checkoutTerms.Detail}"
        };
    }
    /// <summary>
    /// A null CurrentPlan means limits have not loaded yet, while a plan with no quota stands for
    /// having no paid storage.
    /// </summary>
    public string PlanLimitsText
    {
        get
        {
            var plan = CurrentPlan;
            return plan is null ? "Cloud limits load when you connect."
                : plan.QuotaBytes <= 0 ? "Cloud storage comes with a plan. Your clips on this PC are always free."
                : $"{CloudClip.FormatBytes(plan.QuotaBytes)} storage · {plan.MaxClips:N0} clips · {CloudClip.FormatBytes(plan.MaxFileBytes)} per clip";
        }
    }
    /// <summary>
    /// The "of" cap appears only with a paid plan. Otherwise just the clip count is shown.
    /// </summary>
    public string ClipCountText => HasPaidPlan ? $"{_clips.Count:N0} of {CurrentPlan!.MaxClips:N0}" : $"{_clips.Count:N0}";
    public string ReservedStorageText => Account is null ? "0 B" : CloudClip.FormatBytes(Account.Storage.ReservedBytes);
    public string DailyLimitText => HasPaidPlan ? CloudClip.FormatBytes(CurrentPlan!.DailyUploadBytes) : "—";
    public string MaxFileText => HasPaidPlan ? CloudClip.FormatBytes(CurrentPlan!.MaxFileBytes) : "—";
    public string BillingStatusText => Policy?.BillingEnabled == true
        ? "Each plan includes its own cloud storage. Billing opens securely in your browser."
        : "Paid plans are not open yet.";
    /// <summary>
    /// Outer test first: without the feature, the last line is shown. With no availability data,
    /// the unreachable text appears only when there is no policy, an error is set and nothing is
    /// loading. Otherwise the flags are checked in order. So signups off with uploads on still
    /// falls through to the sharing check.
    /// </summary>
    public string AvailabilityText => IsFeatureAvailable
        ? Policy?.Availability is not { } availability ? Policy is null && HasError && !IsBusy ? CloudUnreachableAvailabilityText : "Checking Cloud availability..."
        : !availability.NewSignupsEnabled && !availability.UploadsEnabled
            ? "PRIVATE PREVIEW - NEW ACCOUNTS AND UPLOADS ARE NOT OPEN YET"
            : !availability.UploadsEnabled
                ? "ACCOUNTS AVAILABLE - UPLOADS TEMPORARILY PAUSED"
                : !availability.SharingEnabled
                    ? "UPLOADS AVAILABLE - PUBLIC LINKS TEMPORARILY PAUSED"
                    : "CLOUD SHARING AVAILABLE"
        : "COMING SOON - SIGN-IN AND UPLOADS DISABLED";

    /// <summary>
    /// Arms match top to bottom, so a dispute hold wins over a failed payment. The "Ends" pill also
    /// needs an end date and a paid plan.
    /// </summary>
    public string PlanPillText => Account switch
    {
        null => string.Empty,
        { Subscription: { Hold: "dispute" } } => "Payment on hold",
        { Subscription: { Status: "past_due" or "unpaid" } } => "Payment issue",
        { Subscription.CancelAtPeriodEnd: true, Subscription.EndsAt: { } ends } when HasPaidPlan =>
            $"Ends {ends.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture)}",
        _ when !HasPaidPlan => "No plan",
        _ => PlanName
    };

    /// <summary>
    /// Same order as the pill. Unlike the pill, the ending tone needs no end date, so a plan set to
    /// cancel without EndsAt shows its name with the ending tone.
    /// </summary>
    public string PlanTone => Account switch
    {
        null => "none",
        { Subscription: { Hold: "dispute" } } => "warning",
        { Subscription.Status: "past_due" or "unpaid" } => "warning",
        { Subscription.CancelAtPeriodEnd: true } when HasPaidPlan => "ending",
        _ when !HasPaidPlan => "none",
        _ => "normal"
    };

    public string PlanHeroTitle => HasPaidPlan ? $"Cloud {PlanName}" : "No plan yet";

    /// <summary>The monthly price of the current plan, or empty when there is none to show.</summary>
    public string PlanPriceText
    {
        get
        {
            var plan = CurrentPlan;
            // Free plans and owner accounts show no price, which also makes HasPlanPrice false.
            if (plan is not { PriceCents: > 0 } || IsOwnerAccount)
            {
                return string.Empty;
            }

            return $"${(plan.PriceCents / 100m).ToString("0.00", CultureInfo.InvariantCulture)} a month";
        }
    }

    public bool HasPlanPrice => PlanPriceText.Length > 0;

    /// <summary>
    /// When paid storage lasts: the next renewal, when it won't renew by choice, or why it might
    /// lapse.
    /// </summary>
    public string PlanRenewalText
    {
        get
        {
            if (Account is null)
            {
                return string.Empty;
            }

            var account = Account;
            var subscription = account.Subscription;
            // Owner is checked before any subscription state, so an owner never sees payment or
            // renewal messages.
            if (account.Grant?.IsOwner == true)
            {
                return "Owner account. Cloud is included and never billed.";
            }

            if (subscription.Hold == "dispute")
            {
                return "A payment dispute is open. Your clips are kept until it's settled.";
            }

            // The grace date is shown as given, even if it has already passed.
            if (subscription.Status is "past_due" or "unpaid")
            {
                return subscription.GraceUntil is { } grace
                    ? "Your last payment didn't go through. Update your card by " +
                        $"{grace.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)}."
                    : "Your last payment didn't go through. Update your card in Billing.";
            }

            // A grant for the plan the account is on (case-insensitive) is described by
            // FormatGrant, with its first character upper-cased and a period added.
            if (account.Grant is { } grant
                && string.Equals(grant.Plan, account.Plan, StringComparison.OrdinalIgnoreCase))
            {
                return $"{char.ToUpperInvariant(FormatGrant(grant)[0])}{FormatGrant(grant)[1..]}.";
            }

            // Four messages, picked by whether any bytes are stored and whether billing is open.
            if (!HasPaidPlan)
            {
                var billingEnabled = Policy?.BillingEnabled == true;
                return account.Storage.UsedBytes <= 0
                    ? billingEnabled ? "Cloud has no free tier. Choose a plan to start sharing."
                        : "Cloud has no free tier, and paid plans aren't open yet."
                    : billingEnabled ? "Your plan has ended. Choose a plan to upload again."
                        : "Your plan has ended. Plans can be chosen again soon.";
            }

            // A cancellation without an end date falls through to the renewal line.
            if (subscription is { CancelAtPeriodEnd: true, EndsAt: { } ends })
            {
                return $"Won't renew. Uploads work until {ends.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)}.";
            }

            // With no paid-through date, the plan is simply called active.
            return subscription.PaidThrough is { } paidThrough
                ? $"Renews {paidThrough.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)}."
                : "Active.";
        }
    }

    /// <summary>The info popup's heading: the plan state.</summary>
    public string PlanInfoTitle => PlanPillText.Length > 0 ? PlanPillText : "Plan";

    /// <summary>The info popup's body: flow and lifecycle, not a price list.</summary>
    public string PlanInfoText
    {
        get
        {
            if (Account is not { } account)
            {
                return string.Empty;
            }

            var subscription = account.Subscription;
            // A failed payment comes first here, and its grace date is shown without checking it
            // against the current time.
            if (subscription.Status is "past_due" or "unpaid")
            {
                return subscription.GraceUntil is { } grace
                    ? "Update your card in Billing by " +
                        $"{grace.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)} " +
                        "to keep uploading. Your clips are safe meanwhile."
                    : "Update your card in Billing to upload again. Your clips are safe meanwhile.";
            }

            // Over quota is checked before the plan state. So a paid plan holding too much
            // explains the removal rule, not its limits.
            if (account.Storage.OverQuotaSince is not null)
            {
                return account.Storage.RemovalAfter is { } removeBy
                    ? "You're storing more than your plan includes. From " +
                        $"{removeBy.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)} the oldest clips " +
                        "are removed until you fit. Delete clips or upgrade to keep them."
                    : "You're storing more than your plan includes, so uploads are paused. " +
                        "Delete clips or upgrade to upload again.";
            }

            if (!HasPaidPlan)
            {
                // The removal date is added only when one is set.
                var removal = account.Storage.RemovalAfter is { } removeBy
                    ? " The clips you already shared stay until " +
                        $"{removeBy.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)}, then they're removed, oldest first."
                    : string.Empty;
                return (Policy?.BillingEnabled == true
                    ? "Cloud has no free tier. Choose a plan to upload."
                    : "Cloud has no free tier. Once paid plans open, choose one here to upload.") + removal;
            }

            if (subscription is { CancelAtPeriodEnd: true, EndsAt: { } ends })
            {
                return "Your plan won't renew. Uploads work until " +
                    $"{ends.ToLocalTime().ToString("MMMM d", CultureInfo.CurrentCulture)}. After that, your Cloud clips are kept for a while, then removed, oldest first.";
            }

            // Reached only after HasPaidPlan passed, and the limits below are read from that plan.
            var plan = CurrentPlan!;
            // Owner accounts skip the billing sentence because they are never billed.
            var managed = IsOwnerAccount ? string.Empty : " Manage or cancel in Billing.";
            return $"{CloudClip.FormatBytes(plan.QuotaBytes)} storage, {CloudClip.FormatBytes(plan.DailyUploadBytes)} a day, " +
                $"files up to {CloudClip.FormatBytes(plan.MaxFileBytes)}, up to {plan.MaxClips:N0} clips.{managed}";
        }
    }

    public string StorageUsedText => CloudClip.FormatBytes(Account?.Storage.UsedBytes ?? 0);
    /// <summary>
    /// With no quota the used figure stands alone, as "X stored".
    /// </summary>
    public string StorageQuotaText => Account?.Storage is { QuotaBytes: > 0 } ? "of " +
        CloudClip.FormatBytes(Account.Storage.QuotaBytes) : "stored";
    /// <summary>
    /// Rounded down, so 99.7 shows as 99% and the label reaches 100% only when the store is full or
    /// over.
    /// </summary>
    public string StoragePercentText => HasPaidPlan
        ? Math.Floor(StoragePercent).ToString("0", CultureInfo.CurrentCulture) + "%" : string.Empty;

    /// <summary>
    /// The meter's position, floored at a thin sliver while a paid plan holds any data.
    /// </summary>
    public double StorageMeterValue => Account is { Storage.UsedBytes: > 0 } && HasPaidPlan
        ? Math.Max(StoragePercent, 1.5)
        : StoragePercent;

    /// <summary>
    /// Over quota is always "danger". Otherwise 95 and above is danger, 80 and above is warning,
    /// and anything lower is "ok".
    /// </summary>
    public string StorageLevel => Account?.Storage?.OverQuotaSince is not null ? "danger"
        : StoragePercent >= 95 ? "danger"
        : StoragePercent >= 80 ? "warning" : "ok";

    /// <summary>
    /// Free space is floored at zero, so a store that is over quota but not flagged never shows a
    /// negative amount.
    /// </summary>
    public string StorageFootnote =>
        Account is not { } account ? string.Empty
        : account.Storage.OverQuotaSince is not null
            ? account.Storage.RemovalAfter is { } removeBy
                ? $"Over your plan · oldest clips go from {removeBy.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture)}"
                : "Over your plan · uploads paused"
        : account.Storage.QuotaBytes <= 0
            ? Policy?.BillingEnabled == true ? "Choose a plan to upload" : "No plan yet"
        : StoragePercent >= 95
            ? "Almost full"
        : CloudClip.FormatBytes(Math.Max(0, account.Storage.QuotaBytes - account.Storage.UsedBytes)) + " free";

    /// <summary>
    /// Account is dereferenced only in the paid-plan branch, to name the quota the next upload must
    /// fit in.
    /// </summary>
    public string StorageInfoText => HasPaidPlan
        ? "Everything you keep in Cloud: each clip, its preview image, and uploads still in progress. " +
          $"Uploads stop when the next one wouldn't fit in your {CloudClip.FormatBytes(Account!.Storage.QuotaBytes)}. " +
          "Deleting clips frees space right away."
        : "Everything you keep in Cloud: each clip, its preview image, and uploads still in progress. " +
          "Storage comes with a plan. Deleting clips frees space right away.";

    /// <summary>
    /// The subtitle under the profile name: what the user has actually put in Cloud, so the page
    /// never claims a number it cannot back up. Empty until they have some, rather than "0 clips".
    /// </summary>
    public string ProfileStatsText
    {
        get
        {
            // No clips gives an empty subtitle, not "0 clips".
            if (_clips.Count == 0)
            {
                return string.Empty;
            }

            var clips = _clips.Count == 1 ? "1 clip in Cloud" : $"{_clips.Count:N0} clips in Cloud";

            // Only clips whose game has a non-blank name are counted. Each counts by its GameName,
            // and names are compared case-insensitively, so "Halo" and "halo" are one game.
            var games = _clips
                .Where(clip => !string.IsNullOrWhiteSpace(clip.Game?.Name))
                .Select(clip => clip.GameName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();

            // The game count is dropped when no clip names a game.
            return games == 0 ? clips : $"{clips} · {(games == 1 ? "1 game" : $"{games} games")}";
        }
    }
}
