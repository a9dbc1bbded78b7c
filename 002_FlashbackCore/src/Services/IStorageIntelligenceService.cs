/*
 * Declares an async storage scan whose options and progress reporter may both be null, returning a
 * full report.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public interface IStorageIntelligenceService
{
    Task<StorageIntelligenceReport> ScanAsync(
        StorageIntelligenceOptions? options = null,
        IProgress<StorageScanProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
