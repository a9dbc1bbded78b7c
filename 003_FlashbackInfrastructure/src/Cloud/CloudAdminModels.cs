/*
 * Immutable records carrying cloud moderation notices, report receipt status, reaction counts,
 * clip edits and bulk audience results; they hold data only, with no behaviour.
 */
using System;
using System.Collections.Generic;

namespace Flashback.Infrastructure.Cloud;

public sealed record CloudModerationNotice(string Id, string Action, string ReasonCategory, DateTimeOffset CreatedAt);
public sealed record CloudReportStatus(string ReportId, bool Received);
public sealed record CloudReactionState(CloudReactionCounts Reactions, IReadOnlyList<string> MyReactions);
/// <summary>
/// Only Title must be passed, though it may be null; every other field defaults to null or false
/// when omitted.
/// </summary>
public sealed record CloudClipUpdate(string? Title, string? Audience = null, IReadOnlyList<string>? Tags = null, string? ShareUrl = null, string? PageUrl = null, bool MediaPending = false, bool? ReactionsEnabled = null);
public sealed record CloudBulkAudienceSkip(string Id, string Code);
/// <summary>
/// Changed is a count only, while each skipped entry pairs an Id with a Code.
/// </summary>
public sealed record CloudBulkAudienceResult(int Changed, IReadOnlyList<CloudBulkAudienceSkip> Skipped);
