/*
 * Declares a voice service that raises events for recognized commands and status changes, exposes
 * current status, applies settings asynchronously and disposes asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flashback.Core.Models;

namespace Flashback.Core.Services;

public interface IVoiceCommandService : IAsyncDisposable
{
    event Action<VoiceCommand>? CommandRecognized;

    event Action<VoiceCommandStatusSnapshot>? StatusChanged;

    VoiceCommandStatusSnapshot Status { get; }

    Task ApplySettingsAsync(
        RecordingSettings settings,
        CancellationToken cancellationToken = default);
}
