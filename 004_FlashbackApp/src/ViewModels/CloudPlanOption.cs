namespace Flashback.App.ViewModels;

/// <summary>
/// One paid plan's card on the Account page: what it costs and holds, and the one action it
/// offers, or the note that says why it offers none.
/// </summary>
/// <param name="Id">The plan's id in the policy ("plus", "pro", "creator").</param>
/// <param name="Name">The plan's advertised name.</param>
/// <param name="Price">The monthly price, such as "$2.99".</param>
/// <param name="Specs">Storage, daily upload, file size and clip count lines; empty when the policy lacks them.</param>
/// <param name="Action">What the card's button does.</param>
/// <param name="ActionText">The button's text, or null when the card has no button.</param>
/// <param name="Note">Why the card offers no choice, shown in place of a button.</param>
/// <param name="Detail">What pressing the button will do, shown under it.</param>
public sealed record CloudPlanOption(
    string Id,
    string Name,
    string Price,
    IReadOnlyList<string> Specs,
    CloudPlanAction Action,
    string? ActionText,
    string? Note = null,
    string? Detail = null)
{
    /// <summary>Whether pressing the card does anything at all.</summary>
    public bool IsActionable => Action is not (CloudPlanAction.Current or CloudPlanAction.None or CloudPlanAction.Closed);

    /// <summary>Upgrading and downgrading change the live subscription instead of starting a checkout.</summary>
    public bool ChangesPlan => Action is CloudPlanAction.Upgrade or CloudPlanAction.Downgrade;

    public bool IsUpgrade => Action == CloudPlanAction.Upgrade;

    /// <summary>The card sends the member to the billing pages rather than changing the plan here.</summary>
    public bool OpensBilling => Action == CloudPlanAction.Billing;
}
