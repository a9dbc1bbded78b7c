namespace Flashback.App.ViewModels;

/// <summary>A cloud step that took too long and was given up on.</summary>
public sealed class CloudOperationTimeoutException(Exception? innerException = null)
    : TimeoutException("Flashback Cloud took too long to answer. Check your connection and try again.", innerException);

/// <summary>An action the cloud page refused before sending anything, with the reason for the person.</summary>
public sealed class OperationRefusedException(string message) : InvalidOperationException(message);
