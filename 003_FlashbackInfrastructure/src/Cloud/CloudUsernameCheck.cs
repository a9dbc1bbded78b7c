namespace Flashback.Infrastructure.Cloud;

/// <summary>One username suggested by the service's registration-time check — the answer
/// when the wanted name was taken.</summary>
/// <param name="Username">The suggested available username.</param>
/// <param name="Available">Always true for a returned suggestion; carried for parity with
/// the service's response shape.</param>
/// <param name="Reason">For the API's check answer, why a name was refused — "taken",
/// "malformed" or "reserved"; unused for suggestions.</param>
public sealed record CloudUsernameCheck(string Username, bool Available, string? Reason);
