/*
 * Health verdict for a capture, with Unknown as zero and NotApplicable.
 */
namespace Flashback.Core.Models;

public enum CaptureHealthState
{
    Unknown,
    Healthy,
    NeedsAttention,
    NotApplicable
}
