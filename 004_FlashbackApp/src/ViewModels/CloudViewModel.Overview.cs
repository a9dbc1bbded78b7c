using System.Globalization;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// The Account page's usage meters (clips, daily upload, file size, space held for uploads) and
/// the upload queue's one-line summary.
/// </summary>
public sealed partial class CloudViewModel
{
    /// <summary>The clip count without the limit, for the meter's big number.</summary>
    public string ClipCountValueText => _clips.Count.ToString("N0", CultureInfo.CurrentCulture);

    public string ClipCountOfText => HasPaidPlan
        ? "of " + CurrentPlan!.MaxClips.ToString("N0", CultureInfo.CurrentCulture)
        : _clips.Count == 1 ? "clip" : "clips";

    /// <summary>Clamped to 0–100; no plan, or a plan without a clip limit, reads 0.</summary>
    public double ClipCountPercent => HasPaidPlan && CurrentPlan!.MaxClips > 0
        ? Math.Clamp(_clips.Count * 100d / CurrentPlan.MaxClips, 0, 100)
        : 0;

    public string ClipCountFootnote
    {
        get
        {
            if (!HasPaidPlan)
            {
                return Account is null ? string.Empty : "Clips come with a plan";
            }

            var left = CurrentPlan!.MaxClips - _clips.Count;
            return left <= 0
                ? "At your limit"
                : left == 1 ? "1 more clip" : left.ToString("N0", CultureInfo.CurrentCulture) + " more clips";
        }
    }

    public string ClipsInfoText => HasPaidPlan
        ? $"Each clip and each screenshot counts once. Your plan holds up to {CurrentPlan!.MaxClips:N0}; deleting one makes room right away."
        : "Each clip and each screenshot counts once toward your plan's limit.";

    public string DailyValueText => HasPaidPlan ? CloudClip.FormatBytes(CurrentPlan!.DailyUploadBytes) : "—";

    public string DailyOfText => HasPaidPlan ? "a day" : string.Empty;

    public string DailyFootnote => HasPaidPlan ? "Resets at " + DailyResetLocalText : string.Empty;

    public string DailyInfoText =>
        "How much you can upload in one day, counted in full-size files. The allowance starts again every day at "
        + DailyResetLocalText + ", your time.";

    public string MaxFileValueText => HasPaidPlan ? CloudClip.FormatBytes(CurrentPlan!.MaxFileBytes) : "—";

    public string MaxFileOfText => HasPaidPlan ? "per file" : string.Empty;

    public string MaxFileFootnote => HasPaidPlan ? "Larger clips can be compressed first" : string.Empty;

    public string MaxFileInfoText =>
        "The largest single clip your plan accepts. A bigger clip can still go up if you compress it first; your original on this PC is never changed.";

    public bool HasReservedStorage => Account?.Storage.ReservedBytes > 0;

    public string ReservedChipText => HasReservedStorage
        ? CloudClip.FormatBytes(Account!.Storage.ReservedBytes) + " held for uploads"
        : string.Empty;

    /// <summary>True while any upload is sending, this page's own or an automatic one.</summary>
    public bool IsUploadActive => IsTransferring || IsBackgroundUploadRunning;

    /// <summary>What the queue holds, in one line.</summary>
    public string QueueSummaryText =>
        IsTransferring ? "Uploading · " + ProgressPercentText
        : IsBackgroundUploadRunning ? "An automatic upload is running"
        : HasPendingUpload ? "1 paused upload"
        : "Nothing waiting to upload";

    /// <summary>The daily upload allowance starts again at midnight UTC; this is the next one after <paramref name="now"/>.</summary>
    internal static DateTimeOffset NextDailyReset(DateTimeOffset now) =>
        new(now.UtcDateTime.Date.AddDays(1), TimeSpan.Zero);
}
