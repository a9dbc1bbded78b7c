/*
 * How a dialog closed: primary, alternate, or canceled.
 */
namespace Flashback.App.Windows;

public enum FlashbackDialogChoice
{
    Primary,
    Alternate,
    Canceled
}
