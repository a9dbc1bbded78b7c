namespace Flashback.Infrastructure.Logging;

/// <summary>
/// The cleanup for a diagnostics bundle could not be completed. The original
/// exception is kept as the inner exception.
/// </summary>
public sealed class DiagnosticRedactionException(string message, Exception innerException)
    : Exception(message, innerException);
