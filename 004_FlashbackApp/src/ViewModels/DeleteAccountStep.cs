namespace Flashback.App.ViewModels;

/// <summary>The card's pages, in the order someone walks them.</summary>
public enum DeleteAccountStep
{
    /// <summary>
    /// Shown while the account details load, before the explanation page.
    /// </summary>
    Loading,
    Explain,
    Confirm,
    Running,
    Done
}
