namespace Flashback.App.Cloud;

using System;

/// <summary>
/// The signed-in session the cloud client restored: its identity and the account it belongs to.
/// </summary>
internal sealed record CloudSessionInfo(Guid Identity, string AccountId);
