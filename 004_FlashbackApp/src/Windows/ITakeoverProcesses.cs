/*
 * Abstracts process access: a snapshot list, executable details by image path, termination checked
 * against an expected image path with a wait, and starting with arguments.
 */
namespace Flashback.App.Windows;

using System;
using System.Collections.Generic;

/// <summary>Lists, inspects, ends, and starts processes.</summary>
internal interface ITakeoverProcesses
{
    int CurrentProcessId { get; }

    IReadOnlyList<RunningProcess> Snapshot();

    ExecutableInfo? GetExecutableInfo(string imagePath);

    bool Terminate(int processId, string expectedImagePath, TimeSpan waitForExit);

    void Start(string executable, IReadOnlyList<string> arguments);
}
