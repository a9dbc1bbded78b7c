namespace Flashback.App.Windows;

using System;

/// <summary>Whether this process became the single running instance.</summary>
internal interface ISingleInstanceLock
{
    /// <summary>
    /// False when this process did not become the single instance within the timeout.
    /// </summary>
    bool TryAcquire(TimeSpan timeout);
}
