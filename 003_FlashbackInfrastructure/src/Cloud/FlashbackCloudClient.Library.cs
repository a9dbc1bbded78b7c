using System.Net;
using Flashback.Core.Models;

namespace Flashback.Infrastructure.Cloud;

/// <summary>
/// What the desktop library sends with one capture: the name people see, its game, who may see it
/// and its tags.
/// </summary>
public sealed record CloudUploadCopy(
    string Title,
    CloudClipGame? Game,
    CloudClipAudience? Audience,
    IReadOnlyList<string>? Tags);

/// <summary>The calls the desktop app's Cloud page makes on top of the upload and session plumbing.</summary>
public sealed partial class FlashbackCloudClient
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];

    /// <summary>
    /// Uploads one capture from the library under the signed-in account's current plan. A file
    /// named as a picture goes through the screenshot path, anything else as a video.
    /// <paramref name="replaceDuplicate"/> lets this upload replace a paused upload of the same
    /// file, which would otherwise refuse it.
    /// </summary>
    public async Task<CloudUploadResult> UploadClipAsync(
        string sourcePath,
        CloudUploadCopy copy,
        string? fileName = null,
        bool compressFirst = false,
        bool replaceDuplicate = false,
        IProgress<CloudUploadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(copy);
        var policy = await GetPolicyAsync(cancellationToken).ConfigureAwait(false);
        var account = await GetAccountAsync(cancellationToken).ConfigureAwait(false);
        var plan = policy.Plans.FirstOrDefault(candidate =>
                string.Equals(candidate.Id, account.Plan, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Flashback Cloud could not load this account's plan limits.");

        if (replaceDuplicate && HasPendingUpload
            && string.Equals(PendingUploadSourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            await DiscardPendingUploadAsync(cancellationToken).ConfigureAwait(false);
        }

        var options = new CloudUploadOptions
        {
            Game = copy.Game,
            Audience = copy.Audience,
            Tags = copy.Tags ?? [],
            Origin = CloudUploadOptions.ManualOrigin,
            CompressFirst = compressFirst,
        };
        var extension = Path.GetExtension(fileName ?? sourcePath);
        if (ImageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            var imagePolicy = policy.Media.Image
                ?? throw new InvalidOperationException("Screenshot sharing isn't available on Flashback Cloud yet. Your screenshot was not changed.");
            return await UploadImageAsync(sourcePath, copy.Title, plan, imagePolicy, options, progress, cancellationToken)
                .ConfigureAwait(false);
        }

        return await UploadAsync(sourcePath, copy.Title, plan, policy.Media, options, progress, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Whether a failure means the session itself is over: the service refused the sign-in, or
    /// the session changed while the request ran (a cancellation that no caller's token asked for).
    /// </summary>
    public static bool IsSessionCancellation(Exception exception) => exception switch
    {
        CloudRequestException { StatusCode: HttpStatusCode.Unauthorized } => true,
        OperationCanceledException { CancellationToken.CanBeCanceled: false } => true,
        _ => false,
    };
}
