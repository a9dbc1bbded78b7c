/*
 * Backs the profile create and edit dialog. It seeds the editable fields from the stored profile
 * or from the sign-in suggestions, raises change notifications for a live preview, and checks the
 * username against the server after a pause in typing. Each username edit cancels the previous
 * check through one shared CancellationTokenSource, so only the latest check can set the
 * availability and status text. The visibility and default-audience choices are option objects
 * whose IsSelected changes are hooked here to keep a single selection, and a visibility change
 * rebuilds the audience list. A save calls Validate, then BuildChanges, and ApplyServerError maps
 * a server refusal back onto a field.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;
using static Flashback.Infrastructure.Cloud.FlashbackCloudClient;

namespace Flashback.App.Windows;

public sealed partial class ProfileDialogModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Default pause between the last username keystroke and the server check. The constructor's
    /// checkDelay argument replaces it, for example with a shorter pause in tests.
    /// </summary>
    public static readonly TimeSpan UsernameCheckDelay = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Shown when the check is refused with legal_acceptance_required. It only informs:
    /// availability stays unknown, so the save is not blocked.
    /// </summary>
    public const string TermsUsernameStatus =
        "Checking a @username needs the updated Terms. Flashback asks you to accept them when you save.";

    /// <summary>
    /// Stored avatar kind, also used as one of the three values of _avatar next to "provider" and
    /// "none".
    /// </summary>
    const string CustomAvatar = "custom";
    /// <summary>
    /// Used only when the policy gives no positive display-name limit.
    /// </summary>
    const int DefaultDisplayNameLength = 32;
    /// <summary>
    /// Used only when the policy gives no positive bio limit.
    /// </summary>
    const int DefaultBioLength = 160;
    /// <summary>
    /// Counted on the normalized bio, so a "\r\n" pair counts as one break.
    /// </summary>
    const int MaximumBioLineBreaks = 3;
    /// <summary>
    /// Compared ordinally by IsMinor and VisibilityReason.
    /// </summary>
    const string MinorBand = "13-17";
    /// <summary>
    /// Month names in the current culture, read once when the type initializes. Index 0 is January,
    /// which matches BirthMonthIndex.
    /// </summary>
    static readonly IReadOnlyList<string> Months =
        [.. Enumerable.Range(1, 12).Select(month => CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(month))];
    readonly CloudProfile? _profile;
    /// <summary>
    /// Injected server lookup. When it is null, ScheduleUsernameCheck applies only the local rules.
    /// </summary>
    readonly Func<string, CancellationToken, Task<CloudUsernameCheck>>? _checkUsername;
    /// <summary>
    /// Drives both the check delay and every lock or date comparison, so tests can control time.
    /// </summary>
    readonly TimeProvider _time;
    readonly TimeSpan _checkDelay;
    readonly CloudPolicy? _policy;
    /// <summary>
    /// Avatar choice when the dialog opened. BuildChanges compares against it to detect a change,
    /// and HasCustomPicture uses it to tell whether a custom picture already exists.
    /// </summary>
    readonly string _initialAvatar;
    /// <summary>
    /// Token source of the one check in flight. Each username edit cancels it and replaces it.
    /// </summary>
    CancellationTokenSource? _usernameCheck;
    string _username;
    string _displayName;
    string _bio;
    /// <summary>
    /// Month number from 1 to 12. 0 means no month has been chosen.
    /// </summary>
    int _birthMonth;
    /// <summary>
    /// One of "provider", "none" or the custom kind. Change it only through SetAvatar, so the radio
    /// and preview properties are re-raised.
    /// </summary>
    string _avatar;
    /// <summary>
    /// Set by ApplyUploadedPicture. It takes precedence over the stored avatar URL.
    /// </summary>
    string? _uploadedAvatarUrl;
    bool _showOnLinkClips;
    bool _reactionsEnabled;
    string? _usernameError;
    string? _usernameStatus;
    /// <summary>
    /// null means unknown. It is cleared on every username edit until a check finishes.
    /// </summary>
    bool? _usernameAvailable;
    bool _isCheckingUsername;
    string? _displayNameError;
    string? _bioError;
    string? _visibilityError;
    string? _birthDateError;
    string? _errorText;
    bool _isWorking;
    /// <summary>
    /// Once set, ScheduleUsernameCheck starts no new checks.
    /// </summary>
    bool _disposed;

    public ProfileDialogModel(
        CloudProfileState state,
        CloudPolicy? policy,
        CloudClipAudience defaultAudience,
        Func<string, CancellationToken, Task<CloudUsernameCheck>>? checkUsername,
        TimeProvider? time = null,
        TimeSpan? checkDelay = null)
    {
        // Every other seed value is read from state, so a null state is refused up front.
        State = state ?? throw new ArgumentNullException(nameof(state));
        _profile = state.Profile;
        _policy = policy;
        _checkUsername = checkUsername;
        _time = time ?? TimeProvider.System;
        _checkDelay = checkDelay ?? UsernameCheckDelay;
        _username = _profile?.Username ?? string.Empty;
        // A stored display name wins. Otherwise, including an existing profile that has no name,
        // the trimmed sign-in suggestion is used, then an empty string.
        _displayName = _profile?.DisplayName ?? state.SuggestedDisplayName?.Trim() ?? string.Empty;
        _bio = _profile?.Bio ?? string.Empty;
        // A new profile starts on the provider picture only if one is available. Any stored kind
        // other than custom or "none" is treated as provider.
        _initialAvatar = _profile is null
            ? state.ProviderPictureAvailable ? "provider" : "none"
            : _profile.AvatarKind switch
            {
                CustomAvatar => CustomAvatar,
                "none" => "none",
                _ => "provider"
            };
        _avatar = _initialAvatar;
        _showOnLinkClips = _profile?.ShowOnLinkClips ?? false;
        _reactionsEnabled = _profile?.ReactionsEnabled ?? true;

        var choices = state.VisibilityChoices ?? Array.Empty<string>();
        var current = _profile?.Visibility ?? "friends";
        // Friends is always offered. The other two are offered if the server lists them or if one
        // is the current value, so a stored choice stays selectable. An option that is not offered
        // carries a reason text instead.
        VisibilityOptions =
        [
            new("friends", "Friends", "Your friends, and people you send a friend request to."),
            new(
                "signed_in",
                "Anyone signed in to Flashback",
                "Anyone with a Flashback account can see your picture, name and bio.",
                Offered(choices, "signed_in", current)
                    ? null
                    : VisibilityReason(state.AgeBand, everyone: false)),
            new(
                "everyone",
                "Everyone, including people who aren't signed in",
                "Your profile and public clips can be opened by anyone with the address.",
                Offered(choices, "everyone", current)
                    ? null
                    : VisibilityReason(state.AgeBand, everyone: true))
        ];
        (VisibilityOptions.FirstOrDefault(option => option.Value == current && option.IsAvailable)
            ?? VisibilityOptions[0]).IsSelected = true;
        // Handlers are attached only after the initial selection is made, so seeding it raises
        // nothing. The current value is preselected only if it is available; otherwise Friends is.
        foreach (var option in VisibilityOptions)
        {
            option.PropertyChanged += OnVisibilityChanged;
        }

        // The audience picker is shown only when the policy supports "clip-audience". A null
        // policy hides it.
        ShowsDefaultAudience = policy?.Supports("clip-audience") is true;
        // Built after VisibilityOptions, because BuildAudienceOptions reads the selected
        // visibility.
        DefaultAudienceOptions = ShowsDefaultAudience
            ? BuildAudienceOptions(defaultAudience)
            : new List<CloudAudienceOption>();
    }

    public CloudProfileState State { get; }

    public bool IsCreating => _profile is null;
    public string DialogTitle => IsCreating ? "Pick a @username" : "Edit profile";

    public string DialogSubtitle => IsCreating
        ? "Nothing is published until you save."
        : "@" + _profile!.Username;

    public string SaveText => IsCreating ? "Create profile" : "Save";

    /// <summary>
    /// Returns null when there is no lock date or when the date has passed by _time. Otherwise it
    /// names the local date. IsLocked and CanEdit derive from this value.
    /// </summary>
    public string? LockedText
    {
        get
        {
            if (_profile?.LockedUntil is not { } until || until <= _time.GetUtcNow())
            {
                return null;
            }

            return "Your profile can't be changed until " +
                   until.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture) + ".";
        }
    }

    public bool IsLocked => LockedText is not null;
    public bool CanEdit => !IsLocked && !_isWorking;

    /// <summary>
    /// The Can* properties are computed from this flag, so setting it re-raises each one.
    /// </summary>
    public bool IsWorking
    {
        get => _isWorking;
        set
        {
            if (!SetProperty(ref _isWorking, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanChangeUsername));
            OnPropertyChanged(nameof(CanChoosePicture));
            OnPropertyChanged(nameof(CanUploadPicture));
        }
    }

    /// <summary>
    /// The username stays editable for a new profile, when no next-change time is stored, or once
    /// that time has passed.
    /// </summary>
    public bool CanChangeUsername => CanEdit && (IsCreating
        || _profile!.UsernameChangeAvailableAt is not { } availableAt
        || availableAt <= _time.GetUtcNow());

    /// <summary>
    /// Names the local date while a username change is still waiting. Otherwise it gives the format
    /// rules for a new profile or a warning for an existing one.
    /// </summary>
    public string UsernameNote
    {
        get
        {
            if (!IsCreating &&
                _profile!.UsernameChangeAvailableAt is { } availableAt &&
                availableAt > _time.GetUtcNow())
            {
                return "You can change your @username again on " +
                       availableAt.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture) + ".";
            }

            return IsCreating
                ? "3 to 20 lowercase letters, numbers, dots or underscores."
                : "If you change it, your old @username won't point to your new one.";
        }
    }

    public string Username
    {
        get => _username;
        set
        {
            // A null value becomes an empty string. An unchanged value stops here, so retyping the
            // same text schedules no new check.
            if (!SetProperty(ref _username, value ?? string.Empty))
            {
                return;
            }

            RaisePreviewChanged();
            // Every accepted edit restarts the pause and cancels any check in flight.
            ScheduleUsernameCheck();
        }
    }

    public string? UsernameError
    {
        get => _usernameError;
        private set
        {
            if (!SetProperty(ref _usernameError, value))
            {
                return;
            }

            // Tone and CanSubmit read this error, so they are re-raised with it.
            OnPropertyChanged(nameof(HasUsernameError));
            OnPropertyChanged(nameof(UsernameTone));
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    public bool HasUsernameError => _usernameError is not null;

    public string? UsernameStatus
    {
        get => _usernameStatus;
        private set
        {
            if (SetProperty(ref _usernameStatus, value))
            {
                OnPropertyChanged(nameof(HasUsernameStatus));
            }
        }
    }

    public bool HasUsernameStatus => _usernameStatus is not null;

    public bool? IsUsernameAvailable
    {
        get => _usernameAvailable;
        private set
        {
            if (!SetProperty(ref _usernameAvailable, value))
            {
                return;
            }

            OnPropertyChanged(nameof(UsernameTone));
            OnPropertyChanged(nameof(CanSubmit));
        }
    }

    // "ok" and "bad" drive colours in the view, "none" hides the colour. A problem
    // found before the server was asked is reported as bad.
    public string UsernameTone
    {
        get
        {
            // Example: a local error while availability is still null gives "bad". No error with
            // availability true gives "ok". Nothing known yet gives "none".
            if (_usernameError is not null || _usernameAvailable == false)
            {
                return "bad";
            }

            return _usernameAvailable == true ? "ok" : "none";
        }
    }

    // Only the create flow can be blocked here.
    public bool CanSubmit => !IsCreating || UsernameTone != "bad";

    public bool IsCheckingUsername
    {
        get => _isCheckingUsername;
        private set => SetProperty(ref _isCheckingUsername, value);
    }

    /// <summary>
    /// The active username check. It ends when the check has been recorded.
    /// Internal: for tests that exercise the flow without flushing the UI.
    /// </summary>
    internal Task? PendingUsernameCheck { get; private set; }

    /// <summary>
    /// A missing, zero or negative policy limit falls back to 32. A limit of 50 is used as is.
    /// </summary>
    public int DisplayNameMaxLength =>
        _policy?.Social?.Limits?.DisplayName is > 0 and var limit ? limit : DefaultDisplayNameLength;

    public int BioMaxLength =>
        _policy?.Social?.Limits?.Bio is > 0 and var limit ? limit : DefaultBioLength;

    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (!SetProperty(ref _displayName, value ?? string.Empty))
            {
                return;
            }

            // Editing clears the error left by the last Validate or server response. The next
            // Validate computes it again.
            DisplayNameError = null;
            RaisePreviewChanged();
        }
    }

    public string? DisplayNameError
    {
        get => _displayNameError;
        private set
        {
            if (SetProperty(ref _displayNameError, value))
            {
                OnPropertyChanged(nameof(HasDisplayNameError));
            }
        }
    }

    public bool HasDisplayNameError => _displayNameError is not null;

    public string Bio
    {
        get => _bio;
        set
        {
            if (!SetProperty(ref _bio, value ?? string.Empty))
            {
                return;
            }

            BioError = null;
            OnPropertyChanged(nameof(BioCountText));
            RaisePreviewChanged();
        }
    }

    /// <summary>
    /// Counts runes of the trimmed bio, so an emoji made of a surrogate pair counts as 1. Validate
    /// counts the normalized bio, where collapsed blank lines can make the number smaller.
    /// </summary>
    public string BioCountText => $"{CountRunes(_bio.Trim())} / {BioMaxLength}";

    public string? BioError
    {
        get => _bioError;
        private set
        {
            if (SetProperty(ref _bioError, value))
            {
                OnPropertyChanged(nameof(HasBioError));
            }
        }
    }

    public bool HasBioError => _bioError is not null;
    /// <summary>
    /// Also true when the profile already used the provider picture, even if the state no longer
    /// reports one.
    /// </summary>
    public bool ProviderPictureAvailable => State.ProviderPictureAvailable || _initialAvatar == "provider";

    public const string PendingSignInPictureText =
        "Your sign-in picture appears here once you save.";

    public string? PictureLockedText =>
        _profile?.AvatarLocked == true ? "Your picture can't be changed right now." : null;

    public bool IsPictureLocked => PictureLockedText is not null;
    public bool CanChoosePicture => CanEdit && !IsPictureLocked;
    /// <summary>
    /// Uploading needs an existing profile and policy support for "custom-avatar".
    /// </summary>
    public bool CanUploadPicture =>
        CanChoosePicture && !IsCreating && _policy?.Supports("custom-avatar") is true;

    /// <summary>
    /// Custom is only selectable when it was the stored kind or a picture has been uploaded in this
    /// dialog.
    /// </summary>
    public bool HasCustomPicture => _initialAvatar == CustomAvatar || _uploadedAvatarUrl is not null;

    /// <summary>
    /// An upload from this dialog wins over the stored URL.
    /// </summary>
    public string? PictureUrl => _uploadedAvatarUrl ?? _profile?.AvatarUrl;

    public string PictureInitial => CloudClipCardViewModel.Initial(_displayName, _username);

    // The handle carries the `@`; the seed does not, so text and picture can be
    // built from the same value.
    public string PreviewName =>
        string.IsNullOrWhiteSpace(_displayName)
            ? CanonicalUsername(_username) is { Length: > 0 } handle ? "@" + handle : "Your name"
            : _displayName.Trim();

    public string PreviewHandle =>
        CanonicalUsername(_username) is { Length: > 0 } handle ? "@" + handle : "@yourname";

    public string? PreviewSeed =>
        CanonicalUsername(_username) is { Length: > 0 } handle ? handle : null;

    public string PreviewBio => _bio.Trim();
    public bool HasPreviewBio => PreviewBio.Length > 0;

    // Each choice is the picture its button describes.
    public string? PreviewPictureUrl => _avatar switch
    {
        "none" => null,
        CustomAvatar => _uploadedAvatarUrl ?? (_profile?.AvatarKind == CustomAvatar ? _profile.AvatarUrl : null),
        _ => _profile?.AvatarKind is null or "none" ? null : _profile.AvatarUrl
    };

    /// <summary>
    /// The provider choice with no stored picture, such as a new profile or one stored as "none",
    /// shows the pending note instead of an avatar.
    /// </summary>
    public bool PreviewUsesPendingSignInPicture =>
        _avatar == "provider" && PreviewPictureUrl is null;

    public bool PreviewShowsAvatar => !PreviewUsesPendingSignInPicture;

    public string PendingSignInPictureNote => PendingSignInPictureText;

    public string PreviewVisibilityText => SelectedVisibility?.Value switch
    {
        "everyone" => "Everyone",
        "signed_in" => "Signed-in people",
        _ => "Friends"
    };

    public string PreviewVisibilityGlyph => SelectedVisibility?.Value is "everyone" or "signed_in"
        ? "\uE774" // globe
        : "\uE716"; // contact

    /// <summary>
    /// Covers only the text-derived preview values. The picture and visibility previews are raised
    /// by SetAvatar and OnVisibilityChanged.
    /// </summary>
    private void RaisePreviewChanged()
    {
        OnPropertyChanged(nameof(PreviewName));
        OnPropertyChanged(nameof(PreviewHandle));
        OnPropertyChanged(nameof(PreviewSeed));
        OnPropertyChanged(nameof(PreviewBio));
        OnPropertyChanged(nameof(HasPreviewBio));
        OnPropertyChanged(nameof(PictureInitial));
    }

    public bool UseProviderPicture
    {
        get => _avatar == "provider";
        // Only true is acted on. A radio button clearing itself by setting false is ignored, and
        // SetAvatar re-raises all three flags.
        set { if (value) SetAvatar("provider"); }
    }

    public bool UseNoPicture
    {
        get => _avatar == "none";
        set { if (value) SetAvatar("none"); }
    }

    public bool UseCustomPicture
    {
        get => _avatar == CustomAvatar;
        // Ignored unless a stored or uploaded custom picture exists.
        set { if (value && HasCustomPicture) SetAvatar(CustomAvatar); }
    }

    public IReadOnlyList<ProfileVisibilityOption> VisibilityOptions { get; }

    /// <summary>
    /// null only when nothing is selected. Validate then reports a visibility error.
    /// </summary>
    public ProfileVisibilityOption? SelectedVisibility =>
        VisibilityOptions.FirstOrDefault(option => option.IsSelected);

    public string? VisibilityError
    {
        get => _visibilityError;
        private set
        {
            if (SetProperty(ref _visibilityError, value))
            {
                OnPropertyChanged(nameof(HasVisibilityError));
            }
        }
    }

    public bool HasVisibilityError => _visibilityError is not null;

    public bool ShowOnLinkClips
    {
        get => _showOnLinkClips;
        set => SetProperty(ref _showOnLinkClips, value);
    }

    public bool ReactionsEnabled
    {
        get => _reactionsEnabled;
        set => SetProperty(ref _reactionsEnabled, value);
    }

    /// <summary>
    /// The date of birth is asked for only when the server has no age band.
    /// </summary>
    public bool NeedsBirthDate => State.AgeBand is null;
    public bool IsMinor => string.Equals(State.AgeBand, MinorBand, StringComparison.Ordinal);

    /// <summary>
    /// Holds the composed "year-month-day" text that Validate and BuildChanges parse. Any change
    /// clears the date error.
    /// </summary>
    public string BirthDateText
    {
        get => _birthDateText;
        set
        {
            if (!SetProperty(ref _birthDateText, value ?? string.Empty))
            {
                return;
            }

            BirthDateError = null;
        }
    }

    public IReadOnlyList<string> MonthNames => Months;

    // -1 is the blank "choose one" entry; 0..11 are real months.
    public int BirthMonthIndex
    {
        get => _birthMonth - 1;
        set
        {
            // Maps the view index from -1..11 to 0..12. For example, -1 gives 0 (none) and 11
            // gives 12. Out-of-range values are clamped.
            if (!SetProperty(ref _birthMonth, int.Clamp(value + 1, 0, 12)))
            {
                return;
            }

            ComposeBirthDate();
        }
    }

    public string BirthDay
    {
        get => _birthDay;
        set
        {
            // Trimmed before storing, so spaces around the day don't count as a change.
            if (!SetProperty(ref _birthDay, (value ?? string.Empty).Trim()))
            {
                return;
            }

            ComposeBirthDate();
        }
    }

    public string BirthYear
    {
        get => _birthYear;
        set
        {
            if (!SetProperty(ref _birthYear, (value ?? string.Empty).Trim()))
            {
                return;
            }

            ComposeBirthDate();
        }
    }

    // The stored value. Composed only when all three parts are present.
    void ComposeBirthDate()
    {
        // Example: month 3, day "7" and year "1990" give "1990-3-7", which the "yyyy-M-d" format
        // accepts. If any part is missing, the text is emptied, so Validate reports the date as
        // missing.
        BirthDateText = _birthMonth > 0 && _birthDay.Length > 0 && _birthYear.Length > 0
            ? $"{_birthYear}-{_birthMonth}-{_birthDay}" : string.Empty;
    }

    string _birthDateText = string.Empty, _birthDay = string.Empty, _birthYear = string.Empty;

    public string? BirthDateError
    {
        get => _birthDateError;
        private set
        {
            if (SetProperty(ref _birthDateError, value))
            {
                OnPropertyChanged(nameof(HasBirthDateError));
            }
        }
    }

    public bool HasBirthDateError => _birthDateError is not null;

    public bool ShowsDefaultAudience { get; }

    public IReadOnlyList<CloudAudienceOption> DefaultAudienceOptions { get; private set; }

    // Only meaningful when ShowsDefaultAudience is true.
    public CloudClipAudience? SelectedDefaultAudience => !ShowsDefaultAudience
        ? null
        : DefaultAudienceOptions.FirstOrDefault(option => option.IsSelected)?.Audience;

    // A new profile's default holds only if it is a choice the current
    // visibility actually allows, so changing visibility re-evaluates the
    // offer and moves the selection with it.
    void OnVisibilityChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both selecting and deselecting an option refresh the properties that depend on the
        // selection.
        if (e.PropertyName != nameof(ProfileVisibilityOption.IsSelected) ||
            sender is not ProfileVisibilityOption option)
        {
            return;
        }

        if (option.IsSelected)
        {
            // Clearing the others re-enters this handler once for each. Because none of them is
            // selected, those passes only raise notifications.
            foreach (var other in VisibilityOptions.Where(other => !ReferenceEquals(other, option)))
            {
                other.IsSelected = false;
            }

            VisibilityError = null;
        }

        OnPropertyChanged(nameof(SelectedVisibility));
        OnPropertyChanged(nameof(PreviewVisibilityText));
        OnPropertyChanged(nameof(PreviewVisibilityGlyph));
        // The audience rules depend on the selected visibility, so the list is rebuilt. The
        // current choice is kept where the new visibility still allows it.
        if (ShowsDefaultAudience)
        {
            // When no audience is selected, this passes the default value of CloudClipAudience.
            var preferred = SelectedDefaultAudience.GetValueOrDefault();
            // The old list is replaced outright, and the new options get their own handlers.
            DefaultAudienceOptions = BuildAudienceOptions(preferred);
            OnPropertyChanged(nameof(DefaultAudienceOptions));
            OnPropertyChanged(nameof(SelectedDefaultAudience));
        }
    }

    List<CloudAudienceOption> BuildAudienceOptions(CloudClipAudience preferred)
    {
        var options = CloudAudienceRules.Evaluate(
            _policy,
            false,
            true,
            true,
            State.AgeBand,
            // The selected option itself, not the stored one: a visibility
            // change in this very edit can make friends-only clips available
            // or unavailable before the user saves.
            SelectedVisibility?.Value ?? _profile?.Visibility).ToList();

        // Order of preference: the preferred audience if available, then Private if available,
        // then the first available option. First throws if no option is available.
        var selected = options.FirstOrDefault(option => option.Audience == preferred && option.IsAvailable)
            ?? options.FirstOrDefault(option => option.Audience == CloudClipAudience.Private && option.IsAvailable)
            ?? options.First(option => option.IsAvailable);
        selected.IsSelected = true;

        foreach (var option in options)
        {
            option.PropertyChanged += OnDefaultAudienceChanged;
        }

        return options;
    }

    /// <summary>
    /// Only a selection starts a sweep; a deselection returns early. The sweep clears every other
    /// option, so one audience stays selected.
    /// </summary>
    void OnDefaultAudienceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CloudAudienceOption.IsSelected) ||
            sender is not CloudAudienceOption { IsSelected: true } chosen)
        {
            return;
        }

        foreach (var other in DefaultAudienceOptions.Where(other => !ReferenceEquals(other, chosen)))
        {
            other.IsSelected = false;
        }

        OnPropertyChanged(nameof(SelectedDefaultAudience));
    }

    /// <summary>
    /// A value counts as offered when the server lists it or when it is already the current
    /// visibility, so a stored choice is not taken away.
    /// </summary>
    static bool Offered(IReadOnlyList<string> choices, string value, string current) =>
        choices.Contains(value, StringComparer.Ordinal) || string.Equals(value, current, StringComparison.Ordinal);

    /// <summary>
    /// The reason text depends on the age band: the minor band, an unknown band (null), or any
    /// other band.
    /// </summary>
    internal static string? VisibilityReason(string? ageBand, bool everyone) => ageBand switch
    {
        MinorBand => "Profiles of people under 18 can only be seen by friends.",
        null => "Add your date of birth and save to choose this.",
        _ => everyone ? "This opens when public profiles are available." : "This choice isn't available right now."
    };

    public string ErrorText
    {
        get => _errorText;
        set
        {
            if (SetProperty(ref _errorText, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => _errorText is not null;

    /// <summary>
    /// Applies the form's own rules.
    /// </summary>
    public bool Validate()
    {
        // Cleared first, so a general error from an earlier attempt doesn't outlive this run.
        ErrorText = null;
        if (IsLocked)
        {
            ErrorText = LockedText;
            return false;
        }

        var valid = true;
        // An existing profile with an unchanged username skips these checks.
        if (IsCreating || UsernameChanged)
        {
            var problem = DescribeUsernameProblem(CanonicalUsername(_username));
            // A finished check that refused the name can block the save locally.
            problem ??= _usernameAvailable == false ? _usernameStatus ?? "That @username isn't available." : null;
            UsernameError = problem;
            // Every check runs even after one fails, so each field shows its own error at once.
            valid &= problem is null;
        }

        var displayName = CollapseWhitespace(_displayName);
        // Example: "Ann   Lee " collapses to "Ann Lee", which is 7 runes.
        var displayNameProblem = CountRunes(displayName) > DisplayNameMaxLength
            ? $"Use up to {DisplayNameMaxLength} characters." : null;
        DisplayNameError = displayNameProblem;
        valid &= displayNameProblem is null;

        var bio = NormalizeBio(_bio);
        // Length is checked first. For line breaks, "a\n\n\n\nb" normalizes to "a\n\nb", which has
        // two breaks and passes.
        var bioProblem = CountRunes(bio) > BioMaxLength ? $"Use up to {BioMaxLength} characters."
            : bio.Count(character => character == '\n') > MaximumBioLineBreaks
                ? $"Use up to {MaximumBioLineBreaks} line breaks."
                : null;
        BioError = bioProblem;
        valid &= bioProblem is null;

        VisibilityError = SelectedVisibility is null ? "Choose who can see your profile." : null;
        valid &= VisibilityError is null;

        // Skipped when the age band is known, so a date left in the text is not checked.
        BirthDateError = NeedsBirthDate ? DescribeBirthDateProblem(_birthDateText) : null;
        valid &= BirthDateError is null;

        return valid;
    }

    /// <summary>
    /// For a new profile every field is sent, with empty text as null. For an edit only the fields
    /// that differ are set, and null is returned when nothing differs. It does not call Validate.
    /// </summary>
    public CloudProfileChanges? BuildChanges()
    {
        var username = CanonicalUsername(_username);
        var displayName = CollapseWhitespace(_displayName);
        var bio = NormalizeBio(_bio);
        var visibility = SelectedVisibility?.Value ?? "friends";
        // A date is sent only when one is needed and the text parses.
        DateOnly? birthDate = NeedsBirthDate && TryParseBirthDate(_birthDateText, out var date) ? date : null;
        // Only "provider" and "none" are sent as an avatar choice. The custom kind maps to null.
        var avatar = _avatar is "provider" or "none" ? _avatar : null;

        if (IsCreating)
        {
            return new CloudProfileChanges(
                username,
                displayName.Length == 0 ? null : displayName,
                bio.Length == 0 ? null : bio,
                IsPictureLocked ? null : avatar,
                visibility,
                _showOnLinkClips,
                _reactionsEnabled,
                birthDate);
        }

        var profile = _profile!;
        // Display name is compared with the stored name or an empty string. Bio is compared with
        // the normalized stored bio, so line-ending-only differences are not sent. Visibility is
        // compared with the stored value or "friends".
        var changes = new CloudProfileChanges(
            UsernameChanged ? username : null,
            displayName == (profile.DisplayName ?? string.Empty) ? null : displayName,
            bio == NormalizeBio(profile.Bio ?? string.Empty) ? null : bio,
            avatar is not null && avatar != _initialAvatar && !IsPictureLocked ? avatar : null,
            visibility == (profile.Visibility ?? "friends") ? null : visibility,
            _showOnLinkClips != profile.ShowOnLinkClips ? _showOnLinkClips : null,
            _reactionsEnabled != profile.ReactionsEnabled ? _reactionsEnabled : null,
            birthDate);
        // Compared with an all-null instance, so an edit where nothing differs returns null. A
        // birth date alone still counts as a change.
        return changes == new CloudProfileChanges(null, null, null, null, null, null, null, null) ? null : changes;
    }

    /// <summary>
    /// A known field name puts the message on that field and leaves ErrorText as it was. Any other
    /// field goes to ErrorText, with a local retry time added only for the two timed-lock codes.
    /// </summary>
    public void ApplyServerError(CloudRequestException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // A blank server message is replaced with a generic one.
        var message = string.IsNullOrWhiteSpace(exception.Message)
            ? "Flashback couldn't save your profile."
            : exception.Message;
        switch (exception.Field)
        {
            case "username":
                UsernameError = message;
                return;
            case "displayName":
                DisplayNameError = message;
                return;
            case "bio":
                BioError = message;
                return;
            case "visibility":
                VisibilityError = message;
                return;
            case "birthDate":
                BirthDateError = message;
                return;
        }

        ErrorText = exception.RetryAfter is { } retryAfter
                    && exception.Code is "username_change_too_soon" or "profile_locked"
            ? message + " Try again after " + retryAfter.ToLocalTime()
                .ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture) + "."
            : message;
    }

    /// <summary>
    /// Selects the custom picture and re-raises the properties that read the uploaded URL.
    /// </summary>
    public void ApplyUploadedPicture(string avatarUrl)
    {
        _uploadedAvatarUrl = avatarUrl;
        SetAvatar(CustomAvatar);
        OnPropertyChanged(nameof(HasCustomPicture));
        OnPropertyChanged(nameof(PictureUrl));
        OnPropertyChanged(nameof(PreviewPictureUrl));
    }

    bool UsernameChanged => !IsCreating && CanonicalUsername(_username) != _profile!.Username;

    void SetAvatar(string avatar)
    {
        // Re-selecting the current choice raises nothing.
        if (_avatar == avatar)
        {
            return;
        }

        _avatar = avatar;
        OnPropertyChanged(nameof(UseProviderPicture));
        OnPropertyChanged(nameof(UseNoPicture));
        OnPropertyChanged(nameof(UseCustomPicture));
        OnPropertyChanged(nameof(PreviewPictureUrl));
        OnPropertyChanged(nameof(PreviewUsesPendingSignInPicture));
        OnPropertyChanged(nameof(PreviewShowsAvatar));
    }

    void ScheduleUsernameCheck()
    {
        // The field is cleared before cancelling. The old check's finally then sees cancellation
        // and leaves IsCheckingUsername alone, and the flag is reset here instead.
        var previous = _usernameCheck;
        _usernameCheck = null;
        previous?.Cancel();
        previous?.Dispose();
        IsUsernameAvailable = null;
        UsernameStatus = null;
        IsCheckingUsername = false;

        var requested = CanonicalUsername(_username);
        // Going back to the stored name clears any error and makes no request.
        if (!IsCreating && requested == _profile!.Username)
        {
            UsernameError = null;
            return;
        }

        // An empty name shows no error while typing. Validate reports it on save.
        var problem = requested.Length == 0 ? null : DescribeUsernameProblem(requested);
        UsernameError = problem;
        if (problem is not null || requested.Length == 0 || _checkUsername is null || _disposed)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        _usernameCheck = cancellation;
        // The task is kept so tests can await the flow.
        PendingUsernameCheck = CheckUsernameAfterPauseAsync(requested, cancellation.Token);
    }

    async Task CheckUsernameAfterPauseAsync(string name, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation during the pause throws OperationCanceledException, which the first
            // catch below absorbs.
            await Task.Delay(_checkDelay, _time, cancellationToken);
            IsCheckingUsername = true;
            var check = await _checkUsername!(name, cancellationToken);
            // A reply that arrives after a newer edit is dropped, so it can't overwrite the newer
            // state.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            IsUsernameAvailable = check.Available;
            UsernameStatus = check.Available
                ? "@" + name + " is available."
                : DescribeUnavailableUsername(check.Reason);
        }
        // Cancellation is the normal path: every keystroke cancels the check it
        // replaced, so a request that was already on the wire must not land.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (CloudRequestException exception) when (
            string.Equals(exception.Code, "legal_acceptance_required", StringComparison.Ordinal))
        {
            // A refusal for a replaced name is ignored like any other late result.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Not a taken @username and not a network failure: say what to do
            // rather than blocking the save.
            UsernameStatus = TermsUsernameStatus;
        }
        catch (Exception exception) when (CloudViewModel.IsExpectedFailure(exception))
        {
            // Only failures that CloudViewModel.IsExpectedFailure accepts are absorbed. Any other
            // exception propagates.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            UsernameStatus = "Flashback couldn't check this @username right now. It is checked again when you save.";
        }
        finally
        {
            // A cancelled check leaves the flag to the check that replaced it.
            if (!cancellationToken.IsCancellationRequested)
            {
                IsCheckingUsername = false;
            }
        }
    }

    /// <summary>
    /// Example: "  @ Alice" becomes "Alice", then "alice". FormKC folds compatibility characters,
    /// such as fullwidth letters, into their plain forms before lowercasing.
    /// </summary>
    internal static string CanonicalUsername(string? value)
    {
        var name = (value ?? string.Empty).Trim();
        // The shown form carries the @; the stored form never does.
        if (name.StartsWith('@'))
        {
            name = name[1..].TrimStart();
        }

        return name.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
    }

    internal static string? DescribeUsernameProblem(string name)
    {
        if (name.Length == 0)
        {
            return "Choose a @username.";
        }

        // Length is counted in UTF-16 units, after canonicalization.
        if (name.Length is < 3 or > 20)
        {
            return "Use 3 to 20 characters.";
        }

        // Letters beyond these two ranges are rejected rather than counted.
        if (name.Any(character => character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '.')))
        {
            return "Use only lowercase letters, numbers, dots and underscores.";
        }

        // Must start with a letter or digit, and every dot or underscore must be followed by a
        // letter or digit. With the 3 to 20 length rule, "a.b" passes while "a..b" and "ab_" fail.
        return UsernamePattern().IsMatch(name)
            ? null : "Dots and underscores can't be at the start or end, or next to each other.";
    }

    internal static string DescribeUnavailableUsername(string? reason) => reason switch
    {
        "taken" => "That @username is taken.",
        "invalid" => "That isn't a valid @username.",
        _ => "That @username isn't available."
    };

    internal static string? DescribeBirthDateProblem(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "Enter your date of birth: month, day and year.";
        }

        if (!TryParseBirthDate(text, out var date))
        {
            return "That date doesn't exist. Check the day and year.";
        }

        // Uses the local date, not _time. Any date after today, or before 1900, is rejected.
        var today = DateOnly.FromDateTime(DateTime.Today);
        return date > today || date.Year < 1900 ? "Enter your real date of birth." : null;
    }

    /// <summary>
    /// Text is trimmed first. A null text fails to parse, and DateTimeStyles.None rejects inner
    /// padding.
    /// </summary>
    internal static bool TryParseBirthDate(string? text, out DateOnly date) =>
        // One shape only. Day and month accept the unpadded form people
        // actually type.
        DateOnly.TryParseExact(
            text?.Trim(),
            new[] { "yyyy-MM-dd", "yyyy-M-d", "yyyy-M-dd", "yyyy-MM-d" },
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);

    /// <summary>
    /// Trims, then turns every whitespace run, including newlines and tabs, into one space.
    /// </summary>
    static string CollapseWhitespace(string value) =>
        WhitespaceRun().Replace(value.Trim(), " ");

    /// <summary>
    /// Converts "\r\n" and lone "\r" to "\n" before trimming. It then turns three or more newlines
    /// into two, so at most one blank line remains.
    /// </summary>
    static string NormalizeBio(string value)
    {
        var normalized = value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Trim();
        return BlankLineRun().Replace(normalized, "\n\n");
    }

    /// <summary>
    /// Counts Unicode scalar values, so one emoji counts as one character even when it takes two
    /// UTF-16 units.
    /// </summary>
    static int CountRunes(string value) => value.EnumerateRunes().Count();

    [GeneratedRegex(@"^[a-z0-9](?:[a-z0-9]|[._](?=[a-z0-9])){2,19}$", RegexOptions.CultureInvariant)]
    private static partial Regex UsernamePattern();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhitespaceRun();

    [GeneratedRegex(@"\n{3,}", RegexOptions.CultureInvariant)]
    private static partial Regex BlankLineRun();

    /// <summary>
    /// Safe to call twice. It cancels any pending check so its result is dropped, and _disposed
    /// stops new checks from starting.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _usernameCheck?.Cancel();
        _usernameCheck?.Dispose();
        _usernameCheck = null;
    }
}
