namespace Flashback.App.ViewModels;

/// <summary>
/// The one button a plan card offers. Upgrading and downgrading are
/// different promises, so they stay different words rather than sharing a generic "Change".
/// </summary>
public enum CloudPlanAction
{
    /// <summary>
    /// The plan shown on the card is the current one, so it offers no change.
    /// </summary>
    Current,
    Choose,
    ChoosePrimary,
    Upgrade,
    Downgrade,
    /// <summary>
    /// The card sends the user to billing instead of changing the plan.
    /// </summary>
    Billing,
    Closed,
    None
}
