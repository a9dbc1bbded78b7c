using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Cloud;

/// <summary>
/// Pre-flight answer for an item that fits in this workspace's finite queue but
/// cannot fit in the signed-in account's plan.
/// </summary>
internal sealed record CloudUploadRefusal(CloudUploadRefusalKind Kind, string Message);

/// <summary>App-owned best-effort interpretation of the server's finite plan contract.</summary>
/// <remarks>
/// This intentionally mirrors the server's pre-upload storage work rather than
/// inventing a local quota. The server still performs the authoritative
/// authenticated reservation; this only turns the same contract into an input
/// that can never pin another account's full queue.
/// </remarks>
internal static class CloudUploadEligibility
{
    /// <summary>
    /// Four mebibytes of free room is required before a clip upload is
    /// attempted. It is a useful-room probe, not a promise that the remaining
    /// gap will fit this particular video.
    /// </summary>
    internal const long MinimumVideoRoomBytes = 4L * 1024 * 1024;

    public static CloudPlan? FindPlan(CloudPolicy? policy, CloudAccount? account)
    {
        // Plan ids match without regard to case; a null account, null policy or unknown plan id
        // all give null.
        return account is null
            ? null
            : policy?.Plans.FirstOrDefault(plan =>
                string.Equals(plan.Id, account.Plan, StringComparison.OrdinalIgnoreCase));
    }

    public static long AvailableBytes(CloudAccount account)
    {
        // Clamped at zero, so an over-quota account reports 0 rather than a negative amount.
        return Math.Max(0, account.Storage.QuotaBytes - account.Storage.UsedBytes - account.Storage.ReservedBytes);
    }

    /// <summary>
    /// Example: a 2 GiB file limit with 500 MiB free becomes a 500 MiB limit.
    /// </summary>
    public static CloudPlan ConstrainPlan(CloudPlan plan, CloudAccount account) =>
        plan with { MaxFileBytes = Math.Min(plan.MaxFileBytes, AvailableBytes(account)) };

    public static CloudUploadRefusal? Check(CloudAccount? account, CloudPolicy? policy, ClipItem file)
    {
        ArgumentNullException.ThrowIfNull(file);
        var screenshot = file.IsScreenshot;
        var plan = FindPlan(policy, account);
        // A missing policy, account or plan is reported as unavailable limits rather than as a
        // plan without storage.
        if (plan is null || account is null)
        {
            return new CloudUploadRefusal(
                CloudUploadRefusalKind.LimitsUnavailable,
                "Flashback Cloud could not load this account's plan limits.");
        }

        // Unknown is still retryable for a matching known account. This no-plan
        // answer comes only from an actual loaded account whose plan has no
        // storage quota.
        if (plan.QuotaBytes <= 0)
        {
            return new CloudUploadRefusal(
                CloudUploadRefusalKind.NoPlan,
                screenshot
                    ? "Choose a Cloud plan to upload screenshots. Your screenshot was not changed."
                    : "Choose a Cloud plan to upload clips. Your local clip was not changed.");
        }

        var availableBytes = AvailableBytes(account);
        if (screenshot)
        {
            // Compare the true file size with the account's free room. The
            // server remains the single account-storage authority.
            return availableBytes >= Math.Max(1, file.SizeBytes)
                ? null
                : new CloudUploadRefusal(CloudUploadRefusalKind.NotEnoughSpace,
                    "This Cloud plan does not have enough free storage for this screenshot.");
        }

        // Strictly greater: exactly 4 MiB free (4194304 bytes) is refused; clip size is not
        // compared here.
        return availableBytes > MinimumVideoRoomBytes
            ? null
            : new CloudUploadRefusal(CloudUploadRefusalKind.NotEnoughSpace,
                "This Cloud plan does not have enough free storage for another clip.");
    }

    /// <summary>
    /// Clips and screenshots intentionally share the server's clip count and
    /// storage ledger, so both are refused once the plan's clip limit is reached.
    /// </summary>
    public static CloudUploadRefusal? CheckClipCount(CloudPlan plan, int clipCount, ClipItem file)
    {
        // Any count at or above MaxClips refuses, including a plan whose MaxClips is zero.
        if (clipCount < plan.MaxClips)
        {
            return null;
        }

        return new(
            CloudUploadRefusalKind.ClipLimit,
            file.IsScreenshot
                ? "This Cloud plan has reached its limit for shared clips and screenshots. Delete one or choose a larger plan."
                : "This Cloud plan has reached its clip limit. Delete a shared clip or choose a larger plan.");
    }
}
