/*
 * Connects the cloud tab's buttons, menus, keys and mouse gestures to the shared CloudViewModel in
 * Cloud and to the owning MainWindow, which shows the dialogs, toasts and errors, opens web links
 * and runs downloads. Most handlers follow the same path: take a row, clip, card or person from
 * the sender's Tag or DataContext, confirm through FlashbackDialog, await one view model call,
 * then show a toast, or pass failures that MainWindow.IsCloudActionFailure accepts to
 * ShowCloudActionError. The constructor has to run first, because it gives the view model its
 * clipboard and link callbacks and attaches the list input handlers. Checkout, billing portal and
 * unconfirmed plan-change flows open a web page and then ask the view model to watch for a billing
 * change for a fixed time. Two fields carry state between events: the profile-form guard and the
 * plan-tile press tracker.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using Forms = System.Windows.Forms;
using Microsoft.Win32;

namespace Flashback.App.Windows;

public partial class CloudPage : UserControl
{
    /// <summary>
    /// The owning window. Handlers check its IsDisposed flag before acting when a dialog or an
    /// await may have given the window time to close.
    /// </summary>
    private readonly MainWindow _window;
    /// <summary>
    /// How long the view model watches for a billing change after checkout opens in the browser. It
    /// is used only when the checkout address actually opened.
    /// </summary>
    private static readonly TimeSpan CheckoutWatchWindow = TimeSpan.FromMinutes(40);
    /// <summary>
    /// Watch time after the billing portal opens, used in the same way as the checkout window.
    /// </summary>
    private static readonly TimeSpan BillingPortalWatchWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Watch time used only when a plan change failed in a way the view model reports as
    /// unconfirmed.
    /// </summary>
    private static readonly TimeSpan PlanChangeWatchWindow = TimeSpan.FromMinutes(10);

    /// <summary>Stops a profile-setup click from opening a second dialog.</summary>
    private bool _isOpeningProfileForm;

    /// <summary>
    /// Takes the window's existing CloudViewModel instead of making a new one, so this page and the
    /// window read and change the same cloud state.
    /// </summary>
    internal CloudPage(MainWindow window, MainWindowViewModel windowSettings)
    {
        _window = window;
        // Cloud and WindowSettings are set before InitializeComponent, so they already hold values
        // while the XAML's controls are being created.
        Cloud = window.Cloud;
        WindowSettings = windowSettings;
        // Has to come before the handler wiring below, because CloudClipList, CloudClipGrid and
        // CloudClipGroups are fields this call fills.
        InitializeComponent();
        // The page answers for the person what the cloud asks: copying a link and opening a page.
        // The window answers the updated Terms (MainWindow.ConfirmCloudTermsAsync).
        Cloud.CopyText = ClipboardText.Set;
        // Links the view model asks to open go through the same trusted-link opener that the
        // page's own link handlers use.
        Cloud.OpenWebLink = window.OpenTrustedWebLink;
        // The list, grid and grouped views share one key handler, so shortcuts behave the same in
        // every layout.
        CloudClipList.PreviewKeyDown += OnCloudClipListKeyDown;
        // Shift-click range selection is wired only on the list view. As a preview handler it runs
        // before the row checkbox handles the press itself.
        CloudClipList.PreviewMouseLeftButtonDown += OnCloudClipListPreviewMouseDown;
        // Sharing OnCloudClipListKeyDown gives the grid the same Ctrl+A, Delete, F2, Enter and
        // Escape behaviour as the list.
        CloudClipGrid.PreviewKeyDown += OnCloudClipListKeyDown;
        CloudClipGroups.PreviewKeyDown += OnCloudClipListKeyDown;
        // A double click arrives here only after unhandled children, such as row buttons and text fields,
        // have had a chance to handle it themselves.
        foreach (UIElement list in new UIElement[] { CloudClipList, CloudClipGrid, CloudClipGroups })
            list.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler(OnCloudClipListMouseDown), true);
    }

    // A press on a custom button only arrives on release over that button, so a press that
    // strays and comes back would still trigger. Each tile remembers the press instead.
    private readonly FullClickTracker _planCardClick = new();

    /// <summary>
    /// The same view model instance as the window's Cloud property.
    /// </summary>
    public CloudViewModel Cloud { get; }
    /// <summary>
    /// Supplies, and later stores, the default audience that the profile dialog works with.
    /// </summary>
    public MainWindowViewModel WindowSettings { get; }

    /// <summary>
    /// The button's Tag carries the page number as text. Example: Tag "2" calls ShowPage(2), while
    /// a missing or non-numeric Tag does nothing.
    /// </summary>
    private void OnNavigateButtonClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tag } && int.TryParse(tag, out var page))
            _window.ShowPage(page);
    }

    private void OnOpenCaptureMenuClick(object sender, RoutedEventArgs e)
    {
        // Acts only on a Button that has a ContextMenu attached; any other sender is ignored.
        if (sender is not Button button || button.ContextMenu is not { } menu) return;
        // The offset is the button's width minus 208. Example: a 240-wide button gives a
        // horizontal offset of 32. Handled stops the click from reaching any parent handler.
        MenuToggle.Toggle(menu, button, placed => placed.HorizontalOffset = button.ActualWidth - 208);
        e.Handled = true;
    }

    /// <summary>
    /// Both the confirmation and the connection are left to the window.
    /// </summary>
    private async void OnCloudConnectClick(object sender, RoutedEventArgs e) =>
        await _window.ConfirmAndConnectCloudAsync();

    /// <summary>
    /// Opens the fixed help page through the same trusted-link path as the other links.
    /// </summary>
    private void OnCloudLearnMoreClick(object sender, RoutedEventArgs e) =>
        _window.OpenTrustedWebLink("https://clips.example/cloud");
    /// <summary>
    /// Cancels a sign-in that is in progress; the view model gives back no result.
    /// </summary>
    private void OnCloudCancelSignInClick(object sender, RoutedEventArgs e) => Cloud.CancelSignIn();

    private async void OnCloudRetryClick(object sender, RoutedEventArgs e)
    {
        // A retry that arrives after the window was disposed is dropped.
        if (_window.IsDisposed) return;
        await Cloud.RetryConnectionAsync();
    }

    private async void OnCloudRefreshClick(object sender, RoutedEventArgs e)
    {
        // Only exceptions that IsCloudActionFailure accepts become an error message. Any other
        // exception is not caught here.
        try { await Cloud.RefreshAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Cloud clips could not be refreshed.", exception); }
    }

    private async void OnCloudSignOutClick(object sender, RoutedEventArgs e)
    {
        // Show returns false for Cancel, so signing out happens only after an explicit
        // confirmation.
        if (!FlashbackDialog.Show(
            _window,
            "Sign out of Cloud",
            "Sign out of Flashback Cloud on this PC?",
            "Shared clips stay in your account. Local clips and replay settings are untouched.",
            "Sign out",
            "Cancel",
            FlashbackDialogTone.Neutral)) return;
        try { await Cloud.SignOutAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Flashback could not finish signing out.", exception); }
    }

    /// <summary>
    /// Cancels the upload in progress through the view model.
    /// </summary>
    private void OnCloudCancelUploadClick(object sender, RoutedEventArgs e) => Cloud.CancelTransfer();

    private async void OnCloudResumeUploadClick(object sender, RoutedEventArgs e)
    {
        // The resumed upload is first recorded through the window, then its share link is copied
        // if one came back. A canceled resume ends quietly, with no message.
        try
        {
            var uploaded = await Cloud.ResumeUploadAsync();
            await _window.RecordResumedCloudCopyAsync(uploaded);
            // A finished upload may not have a share URL yet. In that case a success toast sends
            // the user to the Cloud library instead of copying a link.
            if (uploaded.ShareUrl is { } shareUrl)
                await _window.CopyCloudLinkAsync(shareUrl, "The paused cloud upload is complete.", "Share link copied");
            else
                _window.ShowInAppConfirmation("Upload complete",
                    "No share link is available. Check the upload's status in the Cloud library.", ToastTone.Success);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The paused cloud upload could not finish.", exception); }
    }

    private async void OnCloudDiscardUploadClick(object sender, RoutedEventArgs e)
    {
        // Uses the Danger tone because the temporary upload files are removed. The cloud call runs
        // only if the user confirms.
        if (!FlashbackDialog.Show(
            _window,
            "Discard paused upload",
            "Remove the paused cloud upload?",
            "Temporary upload files will be removed. Your original stays exactly where it is on this PC.",
            "Discard upload",
            "Keep it",
            FlashbackDialogTone.Danger)) return;
        try { await Cloud.DiscardPendingUploadAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The paused upload could not be removed cleanly.", exception); }
    }

    private async void OnCloudCopyLinkClick(object sender, RoutedEventArgs e)
    {
        // The sender can be either of two shapes. A row in DataContext is copied by the view
        // model, and a CloudClip in Tag is copied by the window. When both are present, the row
        // wins.
        if (sender is not FrameworkElement element) return;
        try
        {
            if (element.DataContext is CloudClipRow row)
            {
                // The toast appears only when CopyLinkAsync reports true. A false result shows
                // nothing.
                if (await Cloud.CopyLinkAsync(row))
                    _window.ShowInAppConfirmation("Link copied", row.Title, ToastTone.Success);
            }
            else if (element.Tag is CloudClip clip && !string.IsNullOrEmpty(clip.ShareUrl))
            {
                // Taken only when the clip has a non-empty ShareUrl, so clips without a link do
                // nothing.
                await _window.CopyCloudLinkAsync(clip.ShareUrl, clip.Title, "Share link copied");
            }
        }
        catch (System.Runtime.InteropServices.ExternalException exception)
        {
            // Only clipboard failures, which surface as ExternalException, are reported here. The
            // row path and the tagged-clip path share this catch.
            _window.ShowActionError("Windows would not copy the share link. Try again.", exception);
        }
    }

    private void OnCloudOpenLinkClick(object sender, RoutedEventArgs e)
    {
        // Opens the clip through the view model when the sender's Tag is a CloudClipRow; any other
        // Tag does nothing.
        if (GetTaggedCloudRow(sender) is { } row) Cloud.OpenClip(row);
    }

    /// <summary>
    /// Accepts a CloudClip or a CloudClipRow in Tag and returns row.Clip for a row. This lets
    /// rename, delete and download work from both buttons and rows; any other Tag gives null.
    /// </summary>
    private static CloudClip? GetTaggedCloudClip(object sender) => (sender as FrameworkElement)?.Tag switch
    {
        CloudClip clip => clip,
        CloudClipRow row => row.Clip,
        _ => null
    };

    private async void OnCloudRenameClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedCloudClip(sender) is not { } clip) return;
        // The prompt checks input with CloudViewModel.GetRenameError while the user types and
        // returns true only when accepted. The out value then holds the new title.
        if (!FlashbackDialog.TryPrompt(
            _window,
            "Rename shared clip",
            "Change the name shown on its share page and link preview.",
            clip.Title,
            "Rename",
            out var title,
            CloudViewModel.GetRenameError,
            null,
            FlashbackDialogTone.Neutral,
            "Clip name",
            "Clip name")) return;

        // The rename is sent only after the prompt is accepted, with the title it returned.
        try { await Cloud.RenameClipAsync(clip, title); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The shared clip could not be renamed.", exception); }
    }

    private async void OnCloudDeleteClick(object sender, RoutedEventArgs e)
    {
        // Deletion works for either Tag shape; anything else returns without asking.
        var clip = GetTaggedCloudClip(sender);
        if (clip is null) return;
        if (!FlashbackDialog.Show(
            _window, "Delete shared clip",
            $"Delete “{clip.Title}” from Flashback Cloud?",
            "Its share link will stop working. Your original local clip is not deleted.",
            "Delete from Cloud", "Cancel",
            FlashbackDialogTone.Danger))
            return;
        try
        {
            // The success toast follows only a completed delete, so a failure never shows a toast.
            await Cloud.DeleteClipAsync(clip);
            _window.ShowInAppConfirmation("Deleted from Cloud", clip.Title, ToastTone.Success);
        }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The shared clip could not be deleted.", exception); }
    }

    private async void OnCloudSelectionDeleteClick(object sender, RoutedEventArgs e)
    {
        // The selection is read once, so the confirmation text, the count and the list sent for
        // deletion all describe the same clips.
        var selected = Cloud.SelectedClips;
        if (selected.Count == 0) return;
        // One clip is named by its quoted title. More are counted with N0, which uses the current
        // culture's group separators; under an English culture, 1234 reads "1,234 clips".
        var which = selected.Count == 1 ? $"“{selected[0].Title}”" : $"{selected.Count:N0} clips";
        if (!FlashbackDialog.Show(
            _window,
            selected.Count == 1 ? "Delete 1 clip" : $"Delete {selected.Count:N0} clips",
            $"Delete {which} from Cloud?",
            "Their links stop working now. Clips on this PC aren't touched.",
            selected.Count == 1 ? "Delete from Cloud" : $"Delete {selected.Count:N0} clips",
            "Cancel",
            FlashbackDialogTone.Danger)) return;
        try
        {
            // Clips that fail one by one don't throw here; they come back in result.Failed. With
            // no failures a toast is shown, and otherwise a dialog shows the same description.
            var result = await Cloud.DeleteClipsAsync(selected);
            if (result.Failed.Count == 0)
                _window.ShowInAppConfirmation("Deleted from Cloud",
                    CloudViewModel.DescribeBulkDelete(result), ToastTone.Success);
            else
                FlashbackDialog.Show(_window, "Some clips weren't deleted",
                    CloudViewModel.DescribeBulkDelete(result), null, "Close", null, FlashbackDialogTone.Error);
        }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The selected clips couldn't be deleted.", exception); }
    }

    /// <summary>
    /// Selects every clip currently shown through the view model.
    /// </summary>
    private void OnCloudSelectAllShownClick(object sender, RoutedEventArgs e) =>
        Cloud.SelectAllShownClips();

    private void OnCloudClipListKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed in any text box are left alone, so editing text keeps its own keys.
        if (e.OriginalSource is TextBox) return;
        // The row comes from the element that has keyboard focus. It is null when focus is on the
        // list itself rather than inside a row.
        var row = (e.OriginalSource as FrameworkElement)?.DataContext as CloudClipRow;
        switch (e.Key)
        {
            case Key.A:
                // The modifiers must equal Control exactly, so Ctrl+Shift+A is not treated as
                // select-all.
                if (Keyboard.Modifiers != ModifierKeys.Control) return;
                Cloud.SelectAllShownClips();
                e.Handled = true;
                return;
            case Key.Delete:
                // Delete goes through the bulk-delete handler only when something is selected, so
                // the confirmation dialog still appears first.
                if (!Cloud.HasSelectedClips) return;
                OnCloudSelectionDeleteClick(sender, e);
                e.Handled = true;
                return;
            case Key.F2:
                if (row is null) return;
                // Wrapping the row in a throwaway FrameworkElement's Tag lets GetTaggedCloudClip
                // find row.Clip. That reuses the rename prompt exactly as a click would.
                OnCloudRenameClick(new FrameworkElement { Tag = row }, e);
                e.Handled = true;
                return;
            case Key.Enter:
                // Enter on a focused button is left to the button, so it activates that button
                // instead of opening the clip.
                if (row is null || e.OriginalSource is ButtonBase) return;
                // Rows with a poster action open or play as their poster would; other rows open
                // through OpenClip.
                if (row.ShowsPosterAction) OpenOrPlayCloudClip(row);
                else Cloud.OpenClip(row);
                e.Handled = true;
                return;
            case Key.Escape:
                // Escape is consumed only while something is selected. Otherwise it keeps going to
                // whatever else handles it.
                if (!Cloud.HasSelectedClips) return;
                Cloud.ClearClipSelection();
                e.Handled = true;
                return;
        }
    }

    /// <summary>
    /// Bubbled rather than tunnelled. Presses inside a button or a text field are left to them.
    /// </summary>
    private void OnCloudClipListMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left double click counts. The first click of the pair still reaches the list's
        // normal selection.
        if (e.ClickCount != 2 || e.ChangedButton != MouseButton.Left) return;
        // Walks up from the clicked element to the list. It uses the logical tree for elements
        // that aren't Visual or Visual3D, because VisualTreeHelper.GetParent throws for those.
        for (DependencyObject? source = e.OriginalSource as DependencyObject;
             source is not null && source != sender;
             source = GetVisualOrLogicalParent(source))
        {
            // A double click that lands inside a button or text box is left to that control.
            if (source is ButtonBase or TextBox) return;
            // The first ancestor whose DataContext is a row with a poster action decides. Without
            // a poster action, the walk goes on until it reaches the list and nothing happens.
            if (source is FrameworkElement { DataContext: CloudClipRow row } && row.ShowsPosterAction)
            {
                OpenOrPlayCloudClip(row);
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Falls back to the logical tree for the popup menu, which sits in a separate visual tree with
    /// no path back here.
    /// </summary>
    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject element) =>
        element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    private void OnCloudClipListPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The modifiers must equal Shift alone. Plain clicks and Ctrl+Shift clicks keep the
        // checkbox's normal toggle.
        if (Keyboard.Modifiers != ModifierKeys.Shift) return;
        for (DependencyObject? source = e.OriginalSource as DependencyObject;
             source is not null && !ReferenceEquals(source, CloudClipList);
             source = VisualTreeHelper.GetParent(source))
        {
            // Only a press on a row's checkbox extends the range. Marking it handled keeps the
            // checkbox from also toggling its own row.
            if (source is CheckBox box && box.DataContext is CloudClipRow row)
            {
                Cloud.SelectRangeTo(row);
                e.Handled = true;
                return;
            }
        }
    }

    private void OnCloudRemoveClipFilterClick(object sender, RoutedEventArgs e)
    {
        // The Tag string names which filter to remove; a sender without a string Tag does nothing.
        if (sender is FrameworkElement { Tag: string tag }) Cloud.RemoveClipFilter(tag);
    }

    /// <summary>
    /// Removes every clip filter through the view model.
    /// </summary>
    private void OnCloudClearClipFiltersClick(object sender, RoutedEventArgs e) =>
        Cloud.ClearClipFilters();

    /// <summary>
    /// Switching the social section is only a property change; the bindings show the matching
    /// panel.
    /// </summary>
    private void OnCloudOpenAccountClick(object sender, RoutedEventArgs e) =>
        Cloud.Social.Section = CloudSocialSection.Account;

    /// <summary>
    /// Switches the social section to My clips in the same way.
    /// </summary>
    private void OnCloudShowMyClipsClick(object sender, RoutedEventArgs e) =>
        Cloud.Social.Section = CloudSocialSection.MyClips;

    private async void OnCloudCopyProfileLinkClick(object sender, RoutedEventArgs e)
    {
        // Nothing happens until a profile URL exists. The handle is used as the toast's detail
        // text.
        if (Cloud.Social.ProfileUrl is not { } url) return;
        await _window.CopyCloudLinkAsync(url, Cloud.Social.ProfileHandle, "Profile link copied");
    }

    private void OnCloudShowExportClick(object sender, RoutedEventArgs e)
    {
        // Reveal the exact file when it still exists.
        var file = Cloud.ExportedFilePath;
        // When the export path is empty or the file is gone, nothing happens and no message is
        // shown.
        if (!string.IsNullOrEmpty(file) && File.Exists(file))
            FileExplorerLauncher.TryRevealFile(file);
    }

    private async void OnCloudPlanClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the plan id, which goes through the same plan flow as a tile
        // click.
        if (sender is Button { Tag: string plan }) await ChooseCloudPlanAsync(plan);
    }

    // Down inside a tile, click on the same tile. Dragging off and releasing must not subscribe.
    private void OnCloudPlanCardPress(object sender, MouseButtonEventArgs e) =>
        _planCardClick.Press(sender);
    /// <summary>
    /// Leaving a tile clears that tile's pending press, so a release after dragging back is not
    /// counted as a click.
    /// </summary>
    private void OnCloudPlanCardLeave(object sender, MouseEventArgs e) => _planCardClick.Leave(sender);

    private async void OnCloudPlanCardClick(object sender, MouseButtonEventArgs e)
    {
        // Release returns true only for a release on the tile that recorded the press. Only then
        // is the option checked.
        if (!_planCardClick.Release(sender)) return;
        // Tiles that aren't actionable are ignored. Handled is set only once a tile will act.
        if (sender is not FrameworkElement { DataContext: CloudPlanOption option }
            || !option.IsActionable) return;
        e.Handled = true;
        // Each tile either opens the billing portal or goes through the plan flow by its Id.
        if (option.OpensBilling) await OpenCloudBillingAsync();
        else await ChooseCloudPlanAsync(option.Id);
    }

    /// <summary>
    /// Starts checkout for a plan, or a plan change where the option changes an existing plan,
    /// and opens the address the server returns.
    /// </summary>
    private async Task ChooseCloudPlanAsync(string plan)
    {
        // The plan is matched to an option by exact Id. An option marked ChangesPlan takes the
        // plan-change flow, and an unmatched id still takes checkout, which CanChoose then gates.
        if (Cloud.PlanOptions.FirstOrDefault(option => option.Id == plan) is { ChangesPlan: true } current)
        { await ChangeCloudPlanAsync(current); return; }
        if (!Cloud.CanChoose(plan)) return;
        // Terms are built from the policy, the plan and any current grant. The result is null when
        // the policy's terms haven't loaded, and that case stops with a message.
        var terms = CloudViewModel.BuildCheckoutTerms(Cloud.Policy, plan, Cloud.Account?.Grant);
        if (terms is null)
        {
            FlashbackDialog.Show(_window, "Cloud plans",
                "The subscription terms for this plan have not loaded. Refresh the Cloud tab and try again.");
            return;
        }

        // Checkout starts only after the agreement dialog is accepted.
        if (!FlashbackDialog.ShowAgreement(
            _window,
            terms.Title,
            terms.Renewal,
            terms.Detail,
            terms.Agreement,
            "Continue to checkout"))
            return;

        string? address;
        try
        {
            // The accepted terms' Version and ReplacesComplimentary flag are sent with the
            // checkout request.
            address = await Cloud.CreateCheckoutAsync(plan, terms.Version, terms.ReplacesComplimentary);
        }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        {
            _window.ShowCloudActionError("Checkout didn't open.", exception);
            return;
        }

        // The billing watch starts only if the browser opened the checkout address.
        if (_window.OpenTrustedWebLink(address))
            await Cloud.WatchForBillingChangeAsync(CheckoutWatchWindow);
    }

    private async Task ChangeCloudPlanAsync(CloudPlanOption option)
    {
        // A plan the view model says can't be changed to is ignored without a message.
        if (!Cloud.CanChangeTo(option.Id)) return;
        // Plan-change terms also take the current plan, the paid-through date and any grant. A
        // null result is handled the same way as for checkout.
        var terms = CloudViewModel.BuildPlanChangeTerms(
            Cloud.Policy, option.Id, Cloud.Account?.Plan, Cloud.Account?.Subscription.PaidThrough, Cloud.Account?.Grant);
        if (terms is null)
        {
            FlashbackDialog.Show(_window, "Cloud plans",
                "The subscription terms for this plan have not loaded. Refresh the Cloud tab and try again.");
            return;
        }

        // The confirm button uses the option's own ActionText and falls back to "Switch plan".
        if (!FlashbackDialog.ShowAgreement(
            _window, terms.Title, terms.Renewal, terms.Detail, terms.Agreement,
            option.ActionText ?? "Switch plan"))
            return;

        // The plan is captured before the call, so a failed call can later be checked against a
        // plan that changed anyway.
        var planBefore = Cloud.Account?.Plan;
        bool isUpgrade;
        // Only IsUpgrade is taken from the result; it chooses the toast's wording.
        try { isUpgrade = (await Cloud.ChangePlanAsync(option.Id, terms.Version, terms.ReplacesComplimentary)).IsUpgrade; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        {
            // If the target differed from the old plan and the account now shows the target,
            // ignoring case, the change went through. Example: old plan "a", target "b", account
            // now "B" gives a success toast using the option's IsUpgrade.
            if (!string.Equals(planBefore, option.Id, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Cloud.Account?.Plan, option.Id, StringComparison.OrdinalIgnoreCase))
            { ShowPlanChanged(option, option.IsUpgrade); return; }
            // When the view model says the result is unknown, the user is told to wait, and then
            // the view model watches for the billing change.
            if (CloudViewModel.IsUnconfirmedPlanChange(exception))
            {
                FlashbackDialog.Show(_window, "Flashback could not finish that",
                    "Flashback couldn't confirm your plan change.",
                    "It may still have gone through. If it did, your new plan shows here within a few minutes. Wait for that before trying again.",
                    "Close", null, FlashbackDialogTone.Error);
                await Cloud.WatchForBillingChangeAsync(PlanChangeWatchWindow);
                return;
            }
            // Any other failure is reported as a plan that didn't change.
            _window.ShowCloudActionError("Your Cloud plan didn't change.", exception);
            return;
        }

        ShowPlanChanged(option, isUpgrade);
    }

    /// <summary>
    /// An upgrade says the new limits apply now. Any other change also mentions credit for unused
    /// time.
    /// </summary>
    private void ShowPlanChanged(CloudPlanOption option, bool isUpgrade) => _window.ShowInAppConfirmation(
        isUpgrade ? $"Cloud {option.Name} is active" : $"Switched to Cloud {option.Name}",
        isUpgrade ? "Your new storage and upload limits apply now."
            : "Your new limits apply now. Unused time is credited to your next bill.",
        ToastTone.Success);

    /// <summary>
    /// The button and billing-opening plan tiles share OpenCloudBillingAsync.
    /// </summary>
    private async void OnCloudBillingClick(object sender, RoutedEventArgs e) =>
        await OpenCloudBillingAsync();

    private async Task OpenCloudBillingAsync()
    {
        // Does nothing when the view model says billing can't be managed.
        if (!Cloud.CanManageBilling) return;
        string address;
        try { address = await Cloud.CreateBillingPortalAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Cloud billing could not be opened.", exception); return; }
        // The watch starts only if the portal address actually opened.
        if (_window.OpenTrustedWebLink(address))
            await Cloud.WatchForBillingChangeAsync(BillingPortalWatchWindow);
    }

    /// <summary>
    /// The same export routine is also passed to the delete-account dialog.
    /// </summary>
    private async void OnCloudExportAccountClick(object sender, RoutedEventArgs e) =>
        await ExportCloudAccountAsync();

    private async Task ExportCloudAccountAsync()
    {
        // The save dialog is owned by whichever app window is active, falling back to the main
        // window. When export runs from inside the delete-account dialog, that dialog owns it.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(window => window.IsActive) ?? _window;
        // The default file name carries today's local date in yyyy-MM-dd form, and an existing
        // file is only replaced after the overwrite prompt.
        var dialog = new SaveFileDialog
        {
            Title = "Save your Flashback Cloud data",
            Filter = "JSON data|*.json",
            FileName = $"flashback-cloud-data-{DateTime.Now:yyyy-MM-dd}.json",
            AddExtension = true,
            OverwritePrompt = true
        };
        // Comparing with true treats both a cancel and a null result as no choice.
        if (FilePickers.Show(dialog, owner) != true) return;

        try
        {
            // The toast shows only the file name, not the full path.
            await Cloud.ExportAccountAsync(dialog.FileName);
            _window.ShowInAppConfirmation("Cloud data saved", Path.GetFileName(dialog.FileName), ToastTone.Success);
        }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception) || exception is ArgumentException)
        {
            _window.ShowCloudActionError("Your Cloud account data could not be exported.", exception);
        }
    }

    private void OnCloudDeleteAccountClick(object sender, RoutedEventArgs e)
    {
        // Does nothing after disposal or when account actions aren't available.
        if (_window.IsDisposed || !Cloud.CanUseAccountActions) return;
        // The flow gets a summary built now plus the view model's preview and request methods as
        // delegates, so the dialog calls them only when it needs them.
        var flow = new DeleteAccountFlow(
            Cloud.CreateDeleteAccountSummary(),
            Cloud.GetAccountDeletionPreviewAsync,
            Cloud.RequestAccountDeletionAsync,
            null);
        // The dialog also gets the export routine, so it can run it from inside the deletion flow.
        DeleteAccountDialog.Show(_window, flow, ExportCloudAccountAsync);
    }

    private void OnCloudLegalLinkClick(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that isn't a Button with a string Tag.
        if (sender is not Button { Tag: string tag }) return;
        // Only four known Tag values map to a document name, so any other Tag text never reaches
        // the address.
        var document = tag switch
        {
            "terms" => "terms",
            "privacy" => "privacy",
            "refunds" => "refunds",
            "acceptable-use" => "acceptable-use",
            _ => null
        };
        // An unknown Tag opens nothing.
        if (document is not null) _window.OpenTrustedWebLink("https://clips.example/" + document);
    }

    private async void OnCloudReviewTermsClick(object sender, RoutedEventArgs e)
    {
        // Accepting the updated Terms is done by the social view model; a failure is shown as an
        // error.
        try { await Cloud.Social.AcceptTermsAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The updated Terms couldn't be accepted.", exception); }
    }

    private async void OnCloudDismissNoticeClick(object sender, RoutedEventArgs e)
    {
        // Nothing to dismiss means no call is made.
        if (Cloud.CurrentNotice is not { } notice) return;
        // Dismisses the notice that was current at the moment of the click.
        try { await Cloud.DismissNoticeAsync(notice); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The notice couldn't be dismissed.", exception); }
    }

    private async void OnCloudEditProfileClick(object sender, RoutedEventArgs e)
    {
        // The flag blocks a second click while the pre-open fetch is still awaiting. Social
        // features must also be available.
        if (_window.IsDisposed || _isOpeningProfileForm || !Cloud.Social.IsSocialAvailable) return;
        // Set before the first await and cleared in finally, so any return or exception unlocks
        // it.
        _isOpeningProfileForm = true;
        try
        {
            // Refetch just before opening the form, so it holds what the server actually has.
            // That same fetch is also where the Terms are accepted if they changed.
            if (!await Cloud.Social.PrepareProfileEditAsync() || _window.IsDisposed || !Cloud.Social.IsSocialAvailable)
                return;
        }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The updated Terms couldn't be accepted.", exception); return; }
        finally { _isOpeningProfileForm = false; }

        // NeedsProfile is read before the dialog opens, because saving a profile in it may change
        // the value. The welcome shows only for first-time setup.
        var showWelcome = Cloud.Social.NeedsProfile;
        // The dialog returns its result only after it closes, and the flag is already cleared by
        // then.
        var result = ProfileDialog.Show(_window, Cloud.Social, WindowSettings.CloudDefaultAudience);
        // The welcome appears only when a profile was needed before, the dialog result isn't a
        // deletion, and the window is still open.
        if (showWelcome && result is { Deleted: false } && !_window.IsDisposed)
            Cloud.Social.ShowWelcome();

        // After a deletion only a toast is shown. Otherwise the default audience the dialog
        // returned is stored in the window settings.
        if (result is { Deleted: true })
            _window.ShowInAppConfirmation("Profile deleted", "Your clips, plan and links are unchanged.", ToastTone.Success);
        else if (result?.DefaultAudience is { } audience && !_window.IsDisposed)
            WindowSettings.CloudDefaultAudience = audience;
    }

    /// <summary>
    /// Hides the welcome through the social view model.
    /// </summary>
    private void OnCloudDismissWelcomeClick(object sender, RoutedEventArgs e) =>
        Cloud.Social.DismissWelcome();

    private async void OnCloudChangePictureClick(object sender, RoutedEventArgs e)
    {
        // Does nothing when the social view model says the picture can't be changed.
        if (!Cloud.Social.CanChangePicture) return;
        // The filter offers PNG and JPEG only, and the file must exist.
        var dialog = new OpenFileDialog
        {
            Title = "Choose a profile picture",
            Filter = "Pictures|*.png;*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = false
        };
        if (FilePickers.Show(dialog, _window) != true) return;
        try
        {
            // An ArgumentException from the upload is reported with the same size and dimension
            // guidance as a cloud failure.
            await Cloud.Social.UploadAvatarAsync(dialog.FileName);
            _window.ShowInAppConfirmation("Profile picture updated", "Hidden file details were removed before it was uploaded.", ToastTone.Success);
        }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception) || exception is ArgumentException)
        { _window.ShowCloudActionError("The picture couldn't be uploaded. Use a PNG or JPEG up to 2 MB, 64 to 2048 pixels on each side.", exception); }
    }

    private void OnCloudViewOwnProfileClick(object sender, RoutedEventArgs e)
    {
        // Opens the user's own profile only when a profile URL exists.
        if (Cloud.Social.ProfileUrl is { } url) _window.OpenTrustedWebLink(url);
    }

    /// <summary>
    /// Opens the collections address the social view model provides, through the trusted-link path.
    /// </summary>
    private void OnCloudCollectionsClick(object sender, RoutedEventArgs e) =>
        _window.OpenTrustedWebLink(Cloud.Social.CollectionsUrl);

    /// <summary>
    /// Returns null for any Tag that isn't a CloudClipRow, so row handlers quietly ignore other
    /// senders.
    /// </summary>
    private static CloudClipRow? GetTaggedCloudRow(object sender) =>
        (sender as FrameworkElement)?.Tag as CloudClipRow;

    /// <summary>
    /// Returns the person carried in Tag, or null.
    /// </summary>
    private static CloudSocialPerson? GetTaggedCloudPerson(object sender) =>
        (sender as FrameworkElement)?.Tag as CloudSocialPerson;

    /// <summary>
    /// Returns the feed card carried in Tag, or null.
    /// </summary>
    private static CloudClipCardViewModel? GetTaggedCloudCard(object sender) =>
        (sender as FrameworkElement)?.Tag as CloudClipCardViewModel;

    /// <summary>
    /// The control a popup menu opens from, whether the click came from the menu's own item or
    /// from the element that owns the card.
    /// </summary>
    private static FrameworkElement? GetMenuAnchor(object sender) => sender switch
    {
        MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement anchor } } => anchor,
        FrameworkElement element => element,
        _ => null
    };

    private async void OnCloudCreateLinkClick(object sender, RoutedEventArgs e)
    {
        // Link creation reads a CloudClip directly from the button's Tag, not a row.
        if (sender is not Button { Tag: object tag } || tag is not CloudClip clip) return;
        if (!FlashbackDialog.Show(
            _window,
            "Create link",
            $"Share “{clip.Title}” by link?",
            "It becomes Anyone with the link: whoever you send the link to can watch it. It isn't listed on your profile, and you can make it Only me again with Visibility.",
            "Create and copy link",
            "Cancel",
            FlashbackDialogTone.Neutral)) return;
        try
        {
            // A non-empty URL is copied right away. An empty or null one means the link isn't
            // ready yet, so only a toast is shown.
            if (await Cloud.CreateLinkAsync(clip) is { Length: > 0 } shareUrl)
                await _window.CopyCloudLinkAsync(shareUrl, clip.Title, "Share link copied");
            else
                _window.ShowInAppConfirmation("Link created", "Copy it from the Cloud page once it appears.", ToastTone.Success);
        }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("A link couldn't be created for this clip.", exception); }
    }

    private async void OnCloudClipVisibilityClick(object sender, RoutedEventArgs e)
    {
        // The change itself is done by the window, with the main window as the dialog owner.
        if (GetTaggedCloudRow(sender) is { } row)
            await _window.ChangeCloudClipVisibilityAsync(row.Clip, _window);
    }

    private async void OnCloudClipNewLinkClick(object sender, RoutedEventArgs e)
    {
        // Rows that can't get a new link are ignored before any dialog appears.
        if (GetTaggedCloudRow(sender) is not { CanGetNewLink: true } row) return;
        var clip = row.Clip;
        if (!FlashbackDialog.Show(
            _window,
            "Get a new link",
            $"Turn off the current link to “{clip.Title}”?",
            "Every copy of the old link stops working for good. Copies other apps already made, such as a Discord preview, can't be recalled.",
            "Get a new link",
            "Cancel",
            FlashbackDialogTone.Danger)) return;
        try
        {
            // An empty result means the clip isn't shared by link. The old link is still off, but
            // there is nothing to copy.
            if (await Cloud.GetNewLinkAsync(clip) is { Length: > 0 } shareUrl)
                await _window.CopyCloudLinkAsync(shareUrl, "New link to " + clip.Title, "Share link copied");
            else
                _window.ShowInAppConfirmation("Old link turned off",
                    $"{clip.Title} isn't shared by link, so it has no new link. Use Visibility to share it.", ToastTone.Success);
        }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The clip's link couldn't be changed.", exception); }
    }

    private async void OnCloudClipTagsClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedCloudRow(sender) is not { CanEditTags: true } row) return;
        var clip = row.Clip;
        // The prompt starts with the current tags formatted as text and checks each edit with
        // ClipTags.Parse.
        if (!FlashbackDialog.TryPrompt(
            _window,
            "Cloud tags",
            "Tags help you and your friends find this clip. Separate them with commas.",
            ClipTags.Format(clip.Tags),
            "Save tags",
            out var value,
            inputValue => ClipTags.Parse(inputValue).Error,
            "Up to 10 tags, each with letters, numbers, - and _. Anyone who can see the clip sees its tags.",
            FlashbackDialogTone.Neutral,
            "Tags",
            "Cloud clip tags",
            "Separate tags with commas. Leave it empty to remove every tag."))
            return;

        // The accepted text is parsed again, because the prompt returns raw text, not tags. An
        // empty value clears every tag.
        var result = ClipTags.Parse(value);
        if (!result.IsValid)
        {
            // Shows the parser's own error, or a general message when it gives none.
            _window.ShowActionError(result.Error ?? "Those tags can't be saved.");
            return;
        }

        // Only the parsed tags are saved.
        try { await Cloud.SetClipTagsAsync(clip, result.Tags); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The clip's tags couldn't be saved.", exception); }
    }

    private async void OnCloudClipReactionsClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedCloudRow(sender) is not { CanToggleReactions: true } row) return;
        // Sets reactions to the opposite of the clip's current setting.
        try { await Cloud.SetClipReactionsEnabledAsync(row.Clip, !row.Clip.ReactionsEnabled); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Reactions couldn't be changed for this clip.", exception); }
    }

    private async void OnCloudClipPinClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedCloudRow(sender) is not { CanPin: true } row) return;
        // Pinning flips row.IsPinned. The error text is chosen from IsPinned as it reads when the
        // failure is caught.
        try { await Cloud.SetClipPinnedAsync(row.Clip, !row.IsPinned); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError(row.IsPinned ? "The clip couldn't be unpinned." : "The clip couldn't be pinned to your profile.", exception); }
    }

    private void OnCloudClipWatchClick(object sender, RoutedEventArgs e)
    {
        // Plays in the window's player only when the row allows watching.
        if (GetTaggedCloudRow(sender) is { CanWatch: true } row) _window.PlayCloudClip(row);
    }

    private void OnCloudClipPosterClick(object sender, RoutedEventArgs e)
    {
        // A poster click follows the same open-or-play rule as Enter and double-click.
        if (GetTaggedCloudRow(sender) is { } row) OpenOrPlayCloudClip(row);
    }

    private void OpenOrPlayCloudClip(CloudClipRow row)
    {
        // OpensOnWeb takes precedence over CanWatch. A row with neither does nothing.
        if (row.OpensOnWeb) Cloud.OpenClipFromPoster(row);
        else if (row.CanWatch) _window.PlayCloudClip(row);
    }

    private void OnCloudClipOpenOnWebClick(object sender, RoutedEventArgs e)
    {
        // Opens the clip's page only when it has a non-empty page URL.
        if (GetTaggedCloudRow(sender)?.Clip.PageUrl is { Length: > 0 } page)
            _window.OpenTrustedWebLink(page);
    }

    private async void OnCloudClipDownloadClick(object sender, RoutedEventArgs e)
    {
        // Works with either a tagged clip or a tagged row, with the main window as the save
        // dialog's owner.
        if (GetTaggedCloudClip(sender) is { } clip) await _window.DownloadCloudClipAsync(clip, _window);
    }

    /// <summary>
    /// One clip goes straight to the save dialog. More than one needs somewhere to put them,
    /// which no Windows dialog offers directly, so one folder receives them all.
    /// </summary>
    private async void OnCloudSelectionDownloadClick(object sender, RoutedEventArgs e)
    {
        var clips = Cloud.SelectedClips;
        // The selection is read once, so the count and the clips downloaded always match.
        if (clips.Count == 0 || _window.IsDisposed) return;
        // The window refuses to start while another cloud download is running.
        if (!_window.EnsureNoCloudDownload(_window)) return;
        // A single clip goes through the window's save flow instead of the folder picker.
        if (clips.Count == 1) { await _window.DownloadCloudClipAsync(clips[0], _window); return; }
        string folder;
        try
        {
            // using disposes the WinForms picker whichever way this block is left.
            using var picker = new Forms.FolderBrowserDialog
            {
                Description = $"Choose where to save {clips.Count:N0} clips",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true
            };
            // Anything other than OK, or a blank path, cancels with no message.
            if (FilePickers.Show(picker) != Forms.DialogResult.OK
                || string.IsNullOrWhiteSpace(picker.SelectedPath)) return;
            folder = picker.SelectedPath;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        { _window.ShowActionError("The folder picker could not be opened.", exception); return; }
        // PlanFolder builds one download plan that puts every selected clip into the chosen
        // folder. The window runs it.
        await _window.RunCloudDownloadsAsync(CloudClipDownloads.PlanFolder(folder, clips));
    }

    /// <summary>
    /// Cancels the running download through the view model.
    /// </summary>
    private void OnCloudCancelDownloadClick(object sender, RoutedEventArgs e) => Cloud.CancelDownload();

    private async void OnCloudSelectionVisibilityClick(object sender, RoutedEventArgs e)
    {
        var clips = Cloud.SelectedClips;
        // Needs a selection and audience controls; otherwise nothing happens.
        if (clips.Count == 0 || !Cloud.SupportsAudienceControls) return;
        var what = clips.Count == 1 ? clips[0].Title : $"{clips.Count:N0} clips";
        // The dialog is told whether the selection holds videos, images and any clip that already
        // has a share link, so it can offer only the matching choices. Null means it was canceled.
        var choice = AudienceDialog.Show(_window, Cloud.Policy, Cloud.Account,
            clips.Any(clip => !clip.IsImage), clips.Any(clip => clip.IsImage), null, what,
            clips.Any(clip => clip.HasShareUrl));
        if (choice is null) return;
        try
        {
            // The chosen audience and the new-link choice apply to all selected clips in one view
            // model call.
            var result = await Cloud.SetAudienceForClipsAsync(clips, choice.Audience, choice.NewLink);
            ShowBulkAudienceResult(result, choice.Audience);
        }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Who can see these clips couldn't be changed.", exception); }
    }

    /// <summary>
    /// Clears the selection through the view model.
    /// </summary>
    private void OnCloudClearSelectionClick(object sender, RoutedEventArgs e) =>
        Cloud.ClearClipSelection();

    private async void OnCloudGroupVisibilityClick(object sender, RoutedEventArgs e)
    {
        // Only groups marked CanSetVisibility get the dialog.
        if (sender is not FrameworkElement { Tag: CloudClipGroup group } || !group.CanSetVisibility) return;
        // The "other" group holds clips without a game, so its label is different.
        var which = group.IsOther ? "All clips without a game" : $"All {group.Name} clips";
        var choice = AudienceDialog.Show(_window, Cloud.Policy, Cloud.Account,
            group.Rows.Any(row => row.IsVideo), group.Rows.Any(row => row.IsImage), null, which,
            group.Rows.Any(row => row.HasShareUrl));
        if (choice is null) return;
        try
        {
            // Applies the choice to the whole group through the view model.
            var result = await Cloud.SetAudienceForGroupAsync(group, choice.Audience, choice.NewLink);
            ShowBulkAudienceResult(result, choice.Audience);
        }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Who can see these clips couldn't be changed.", exception); }
    }

    private void ShowBulkAudienceResult(CloudBulkAudienceResult result, CloudClipAudience audience)
    {
        // The message is built before the result is checked, so the toast and the dialog use the
        // same text.
        var message = CloudViewModel.DescribeBulkResult(result, audience);
        // A null Skipped list counts as empty. With nothing skipped, a toast is enough.
        if ((result.Skipped ?? Array.Empty<CloudBulkAudienceSkip>()).Count == 0)
        {
            _window.ShowInAppConfirmation("Visibility changed", message, ToastTone.Success);
            return;
        }

        // The dialog needs a live window, so after disposal nothing is shown.
        if (_window.IsDisposed) return;
        // Example: Changed 3 with 2 skipped gives "Some clips weren't changed" in the Neutral
        // tone, while Changed 0 gives "Nothing was changed" in the Error tone.
        FlashbackDialog.Show(_window, "Visibility",
            result.Changed == 0 ? "Nothing was changed" : "Some clips weren't changed",
            message, "OK", null, result.Changed == 0 ? FlashbackDialogTone.Error : FlashbackDialogTone.Neutral);
    }

    private async void OnCloudSearchFriendsClick(object sender, RoutedEventArgs e)
    {
        // The current clip filter text is the search query, so the search runs only while a filter
        // is set.
        if (!Cloud.HasClipFilter) return;
        try { await Cloud.Social.SearchFriendsAsync(Cloud.ClipFilterText); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Friends' clips couldn't be searched.", exception); }
    }

    /// <summary>
    /// Clears the friend search through the social view model.
    /// </summary>
    private void OnCloudClearFriendSearchClick(object sender, RoutedEventArgs e) =>
        Cloud.Social.ClearSearch();

    private async void OnCloudLoadMoreSearchClick(object sender, RoutedEventArgs e)
    {
        // Loads the next page of search results, with the same Terms handling as the other social
        // actions.
        try { await Cloud.Social.LoadMoreSearchResultsAsync(); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("More clips couldn't be loaded.", exception); }
    }

    private async void OnCloudSocialRefreshClick(object sender, RoutedEventArgs e)
    {
        // Social refresh failures are only logged as warnings, with no dialog.
        try { await Cloud.Social.RefreshAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        {
            await _window.TryWriteLogAsync(
                "WARN",
                "A Flashback Cloud social refresh failed.",
                exception);
        }
    }

    private async void OnCloudLoadMoreFeedClick(object sender, RoutedEventArgs e)
    {
        // Like the social refresh, a failed feed page is only logged.
        try { await Cloud.Social.LoadMoreFeedAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        {
            await _window.TryWriteLogAsync(
                "WARN",
                "More of the Flashback Cloud feed couldn't be loaded.",
                exception);
        }
    }

    private async void OnCloudLoadMoreFriendsClick(object sender, RoutedEventArgs e)
    {
        // A failed friends page is also only logged.
        try { await Cloud.Social.LoadMoreFriendsAsync(); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        {
            await _window.TryWriteLogAsync(
                "WARN",
                "More Flashback Cloud friends couldn't be loaded.",
                exception);
        }
    }

    private async void OnCloudReactionClick(object sender, RoutedEventArgs e)
    {
        // The reaction kind comes from Tag, and the card comes from CommandParameter. A button
        // missing either does nothing.
        if (sender is not Button { Tag: string kind, CommandParameter: CloudClipCardViewModel card }) return;
        try { await Cloud.Social.ToggleReactionAsync(card, kind); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("Your reaction couldn't be saved.", exception); }
    }

    private void OnCloudCardWatchClick(object sender, RoutedEventArgs e)
    {
        // When ActivateCloudPlayer reports false for the card's Id, a new player opens with a
        // watch view model built from the card.
        if (GetTaggedCloudCard(sender) is { } card && !_window.ActivateCloudPlayer(card.Id))
            _window.OpenCloudPlayer(Cloud.Social.CreateWatchViewModel(card));
    }

    private void OnCloudCardOpenOnWebClick(object sender, RoutedEventArgs e)
    {
        // Opens the card's page only when the card allows it and has a non-empty page URL.
        if (GetTaggedCloudCard(sender) is { CanOpenOnWeb: true } card
            && card.PageUrl is { Length: > 0 } page)
            _window.OpenTrustedWebLink(page);
    }

    private async void OnCloudCardCopyLinkClick(object sender, RoutedEventArgs e)
    {
        if (GetTaggedCloudCard(sender) is not { LinkUrl: { Length: > 0 } link } card) return;
        // The link is checked with the same trusted-link test before copying, so an invalid link
        // is never put on the clipboard.
        if (!MainWindow.TryGetTrustedWebLink(link, out _))
        {
            _window.ShowActionError("Flashback received an invalid secure web link.");
            return;
        }
        // The last argument replaces the clipboard failure message for this copy.
        await _window.CopyCloudLinkAsync(link, card.Title, "Link copied", "Windows would not copy the link. Try again.");
    }

    private void OnCloudReportClipClick(object sender, RoutedEventArgs e)
    {
        // The card and the anchor both come from the sender. A menu item's Tag gives the card, and
        // its menu's placement target gives the anchor.
        if (GetTaggedCloudCard(sender) is not { } card || GetMenuAnchor(sender) is not { } anchor) return;
        // The subject is the card's quoted title. The lambda defers the actual report until a
        // reason and details are chosen.
        ShowCloudReportMenu(anchor, $"“{card.Title}”",
            (reason, details) => Cloud.Social.ReportClipAsync(card, reason, details));
    }

    private void OnCloudReportPersonClick(object sender, RoutedEventArgs e)
    {
        // Reports a person the same way, using their handle as the subject.
        if (GetTaggedCloudPerson(sender) is not { } person || GetMenuAnchor(sender) is not { } anchor) return;
        ShowCloudReportMenu(anchor, person.Handle,
            (reason, details) => Cloud.Social.ReportPersonAsync(person, reason, details));
    }

    /// <summary>
    /// Picking a reason only opens the details prompt, so a single accidental click cannot send a report.
    /// </summary>
    private void ShowCloudReportMenu(
        FrameworkElement anchor, string subject, Func<string, string?, Task<CloudReportStatus>> send)
    {
        // No menu is built once the window is disposed.
        if (_window.IsDisposed) return;
        // A new menu is built for each report, placed below the anchor and styled from the page's
        // resources.
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("CaptureMenu"),
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom
        };
        AutomationProperties.SetName(menu, "Report reasons");
        // One item per reason in CloudReportReasons.All, each with an accessible name that
        // includes the reason.
        foreach (var reason in CloudReportReasons.All)
        {
            var item = new MenuItem
            {
                Header = reason.DisplayName,
                Style = (Style)FindResource("CaptureMenuItem"),
                Tag = reason
            };
            AutomationProperties.SetName(item, $"Report for {reason.DisplayName}");
            // The async lambda captures this call's subject and send delegate.
            // SendCloudReportAsync does its own error handling.
            item.Click += async (_, _) => await SendCloudReportAsync(subject, reason, send);
            menu.Items.Add(item);
        }
        // Opening the menu is all this method does. Nothing is sent until a reason is picked and
        // the prompt is confirmed.
        menu.IsOpen = true;
    }

    private async Task SendCloudReportAsync(
        string subject, CloudReportReason reason, Func<string, string?, Task<CloudReportStatus>> send)
    {
        // The prompt appears only while the window is still open.
        if (_window.IsDisposed) return;
        // The validator rejects more than 1,000 characters. Example: 1,001 characters shows the
        // limit message and keeps the prompt open.
        if (!FlashbackDialog.TryPrompt(
            _window,
            "Report",
            $"Report {subject}: {reason.DisplayName}",
            string.Empty,
            "Send report",
            out var details,
            value => value.Length > 1000 ? "Keep the details to 1,000 characters." : null,
            "Add details if they help. The person you report isn't told who reported them.",
            FlashbackDialogTone.Neutral,
            "Details (optional)",
            "Report details")) return;

        try
        {
            // The reason's Wire value is sent, while DisplayName is only shown. Empty or
            // whitespace-only details are sent as null.
            await send(reason.Wire, string.IsNullOrWhiteSpace(details) ? null : details);
            FlashbackDialog.Show(_window, "Report sent",
                "Thanks for telling us. Flashback reviews every report.",
                "If someone is in danger, contact local emergency services too.",
                "Close");
        }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception) || exception is ArgumentException)
        { _window.ShowCloudActionError("The report couldn't be sent.", exception); }
    }

    private async void OnCloudSendFriendRequestClick(object sender, RoutedEventArgs e)
    {
        // The username is read from the view model's add-friend field.
        var username = Cloud.Social.AddFriendUsername;
        if (string.IsNullOrWhiteSpace(username))
        { _window.ShowActionError("Type the @username of the person you want to add."); return; }
        // The toast shows whatever text the send call returns.
        try { _window.ShowInAppConfirmation("Friends", await Cloud.Social.SendFriendRequestAsync(username), ToastTone.Success); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception) || exception is ArgumentException)
        { _window.ShowCloudActionError("The friend request couldn't be sent.", exception); }
    }

    private async void OnCloudAcceptRequestClick(object sender, RoutedEventArgs e)
    {
        // Acting only on incoming requests means a button from an older list state does nothing.
        if (GetTaggedCloudPerson(sender) is not { IsIncoming: true } person) return;
        // The toast shows the text the accept call returns.
        try { _window.ShowInAppConfirmation("Friends", await Cloud.Social.AcceptRequestAsync(person), ToastTone.Success); }
        catch (CloudTermsNotAcceptedException) { return; }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The friend request couldn't be accepted.", exception); }
    }

    private async void OnCloudDeclineRequestClick(object sender, RoutedEventArgs e)
    {
        // Declining also needs an incoming request.
        if (GetTaggedCloudPerson(sender) is not { IsIncoming: true } person) return;
        try { await Cloud.Social.DeclineRequestAsync(person); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The friend request couldn't be declined.", exception); }
    }

    private async void OnCloudCancelRequestClick(object sender, RoutedEventArgs e)
    {
        // Canceling needs an outgoing request.
        if (GetTaggedCloudPerson(sender) is not { IsOutgoing: true } person) return;
        try { await Cloud.Social.CancelRequestAsync(person); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The friend request couldn't be canceled.", exception); }
    }

    private async void OnCloudRemoveFriendClick(object sender, RoutedEventArgs e)
    {
        // Removing needs a current friend, and the Danger confirmation comes first.
        if (GetTaggedCloudPerson(sender) is not { IsFriend: true } person) return;
        if (!FlashbackDialog.Show(_window, "Remove friend", $"Remove {person.Handle} as a friend?",
            "They aren't told. Clips you shared with Friends stop showing to them.", "Remove", "Cancel",
            FlashbackDialogTone.Danger)) return;
        try { await Cloud.Social.RemoveFriendAsync(person); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError("The friend couldn't be removed.", exception); }
    }

    private async void OnCloudBlockPersonClick(object sender, RoutedEventArgs e)
    {
        // Blocking needs someone who isn't already blocked, and the shared block confirmation
        // comes first.
        if (GetTaggedCloudPerson(sender) is not { IsBlocked: false } person) return;
        if (!ConfirmCloudBlock(person.Handle)) return;
        try { await Cloud.Social.BlockAsync(person); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception) || exception is ArgumentException)
        { _window.ShowCloudActionError($"{person.Handle} couldn't be blocked.", exception); }
    }

    private async void OnCloudBlockByUsernameClick(object sender, RoutedEventArgs e)
    {
        var username = Cloud.Social.BlockUsername;
        // A blank username field shows an error without asking anything.
        if (string.IsNullOrWhiteSpace(username))
        { _window.ShowActionError("Type the @username of the person you want to block."); return; }
        // The handle is only for display. Example: " @@name " trims to "@@name", loses its leading
        // @ signs, then gets one back, giving "@name". The raw username goes to
        // BlockByUsernameAsync.
        var handle = "@" + username.Trim().TrimStart('@').Trim();
        if (!ConfirmCloudBlock(handle)) return;
        // The toast shows the text the block call returns.
        try { _window.ShowInAppConfirmation("Blocked", await Cloud.Social.BlockByUsernameAsync(username), ToastTone.Success); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception) || exception is ArgumentException)
        { _window.ShowCloudActionError($"{handle} couldn't be blocked.", exception); }
    }

    /// <summary>
    /// Returns true only when the user confirms the block.
    /// </summary>
    private bool ConfirmCloudBlock(string handle) => FlashbackDialog.Show(
        _window, "Block", $"Block {handle}?",
        "They can't see your profile or clips, send you friend requests or react, and they aren't told. You can still report them, and unblock them later.",
        "Block", "Cancel", FlashbackDialogTone.Danger);

    private async void OnCloudUnblockClick(object sender, RoutedEventArgs e)
    {
        // Unblocking needs someone who is currently blocked.
        if (GetTaggedCloudPerson(sender) is not { IsBlocked: true } person) return;
        try { await Cloud.Social.UnblockAsync(person); }
        catch (Exception exception) when (MainWindow.IsCloudActionFailure(exception))
        { _window.ShowCloudActionError($"{person.Handle} couldn't be unblocked.", exception); }
    }

    private void OnCloudViewProfileClick(object sender, RoutedEventArgs e)
    {
        // Only unblocked people get a profile link. EscapeDataString keeps characters such as / or
        // ? in a username from changing the address path.
        if (GetTaggedCloudPerson(sender) is { IsBlocked: false } person)
            _window.OpenTrustedWebLink(Cloud.Social.WebOrigin + "/u/" + Uri.EscapeDataString(person.Username));
    }
}
