/*
 * Declares async health analysis of one clip, with an optional refresh flag and cancellation
 * token.
 */
using Flashback.Core.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Flashback.Core.Services;

public interface ICaptureHealthService
{
    Task<CaptureHealthReport> AnalyzeAsync(
        ClipItem clip,
        bool forceRefresh = false,
        System.Threading.CancellationToken cancellationToken = default);
}
