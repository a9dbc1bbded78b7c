/*
 * Describes a naming token with its display label and description text.
 */
namespace Flashback.Core.Models;

public sealed record NamingToken(string Token, string Label, string Description);
