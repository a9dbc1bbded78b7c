namespace Flashback.App.ViewModels;

/// <summary>
/// How a settings apply ended, so the caller can treat "saved, recorder rejected" as distinct from both
/// a normal save and a failed one.
/// </summary>
public enum SettingsApplyOutcome
{
    /// <summary>
    /// Settings were saved and the recorder accepted them.
    /// </summary>
    Applied,
    NotSaved,
    /// <summary>
    /// Settings were saved, but the recorder did not take them.
    /// </summary>
    SavedButRecorderNeedsAttention
}
