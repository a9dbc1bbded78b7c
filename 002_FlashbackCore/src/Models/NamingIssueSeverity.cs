/*
 * Severity of a naming issue: Warning (value zero) or Error.
 */
namespace Flashback.Core.Models;

public enum NamingIssueSeverity
{
    Warning,

    Error
}
