using System.Windows;
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Windows;

/// <summary>What the profile dialog ended with: a deleted profile, or the default audience it left chosen.</summary>
public sealed record ProfileDialogResult(bool Deleted, CloudClipAudience? DefaultAudience);

/// <summary>
/// Creates or edits the Cloud profile. The form's rules live in <see cref="ProfileDialogModel"/>;
/// this window fetches the editable state, saves through <see cref="CloudSocialViewModel"/> and
/// shows the server's answer on the field it names.
/// </summary>
public partial class ProfileDialog : Window
{
    private readonly CloudSocialViewModel _social;
    private readonly CloudClipAudience _defaultAudience;
    private ProfileDialogModel? _model;
    private ProfileDialogResult? _result;

    private ProfileDialog(Window? owner, CloudSocialViewModel social, CloudClipAudience defaultAudience)
    {
        InitializeComponent();
        Owner = owner;
        _social = social;
        _defaultAudience = defaultAudience;
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => _model?.Dispose();
    }

    /// <summary>Opens the dialog over <paramref name="owner"/>; null when it was closed without saving.</summary>
    public static ProfileDialogResult? Show(Window? owner, CloudSocialViewModel social, CloudClipAudience defaultAudience)
    {
        ArgumentNullException.ThrowIfNull(social);
        var dialog = new ProfileDialog(owner, social, defaultAudience);
        return dialog.ShowDialog() == true ? dialog._result : null;
    }

    private async Task LoadAsync()
    {
        try
        {
            var state = await _social.GetProfileStateAsync();
            _model = new ProfileDialogModel(state, _social.Policy, _defaultAudience, _social.CheckUsernameAsync);
            DataContext = _model;
            LoadingText.Visibility = Visibility.Collapsed;
            Form.Visibility = Visibility.Visible;
            DeleteButton.Visibility = _model.IsCreating ? Visibility.Collapsed : Visibility.Visible;
            SaveButton.Content = _model.SaveText;
            SaveButton.IsEnabled = true;
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            LoadingText.Text = CloudViewModel.FriendlyMessage(exception, "Your profile couldn't be loaded. Close this and try again.");
        }
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_model is not { } model || model.IsWorking || !model.Validate())
        {
            return;
        }

        // An existing profile with nothing changed has nothing to send.
        if (model.BuildChanges() is { } changes)
        {
            model.IsWorking = true;
            try
            {
                await _social.SaveProfileAsync(changes);
            }
            catch (FlashbackCloudClient.CloudRequestException exception)
            {
                model.ApplyServerError(exception);
                return;
            }
            catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
            {
                model.ErrorText = CloudViewModel.FriendlyMessage(exception, "Flashback couldn't save your profile.");
                return;
            }
            finally
            {
                model.IsWorking = false;
            }
        }

        _result = new ProfileDialogResult(false, model.SelectedDefaultAudience);
        DialogResult = true;
    }

    private async void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var model = _model;
        if (model is null || model.IsWorking
            || !FlashbackDialog.Show(
                this,
                "Delete profile",
                "Delete your Cloud profile?",
                "Your @username, picture, friends and pins go. Your clips, plan and links stay as they are.",
                "Delete profile",
                "Keep it",
                FlashbackDialogTone.Danger))
        {
            return;
        }

        model.IsWorking = true;
        try
        {
            await _social.DeleteProfileAsync();
            _result = new ProfileDialogResult(true, null);
            DialogResult = true;
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            model.ErrorText = CloudViewModel.FriendlyMessage(exception, "Your profile couldn't be deleted.");
        }
        finally
        {
            model.IsWorking = false;
        }
    }
}
