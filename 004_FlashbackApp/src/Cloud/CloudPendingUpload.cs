/*
 * Immutable record pairing an account id and an origin with an optional source path.
 */
namespace Flashback.App.Cloud;

sealed record CloudPendingUpload(string AccountId, string Origin, string? SourcePath = null);
