namespace Flashback.App.Windows;

using System.Collections.Generic;
using Flashback.Core.Services;

/// <summary>Reads the current environment an update depends on.</summary>
internal interface IUpdateEnvironmentProbe
{
    /// <summary>
    /// The hints tell the probe which games to detect.
    /// </summary>
    UpdateEnvironment Read(IReadOnlyList<GameDetectionHint> hints);
}
