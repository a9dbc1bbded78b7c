/*
 * Declares an async montage export that reports progress as doubles and takes cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Flashback.Core.Services;

public interface IMontageExporter
{
    Task<MontageResult> ExportAsync(
        MontageRequest request,
        IProgress<double> progress,
        CancellationToken cancellationToken);
}
