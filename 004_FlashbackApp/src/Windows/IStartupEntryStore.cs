namespace Flashback.App.Windows;

/// <summary>The two launch records that can start Flashback: Run and Task Scheduler.</summary>
internal interface IStartupEntryStore
{
    string? ReadRunCommand();

    /// <summary>
    /// Deletes the Run value only when its command matches the expected one.
    /// </summary>
    void DeleteRunValue(string expectedCommand);

    string? ReadTaskXml();

    void DeleteTask();
}
