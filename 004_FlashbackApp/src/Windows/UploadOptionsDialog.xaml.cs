using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Flashback.App.ViewModels;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.Windows;

// The complete result of the per-upload options sheet. Publishing sends this bundle unchanged;
// cancelling it uploads absolutely nothing.
public sealed record UploadOptionsResult(
    string Title,
    CloudClipAudience Audience,
    IReadOnlyList<string>? Tags,
    bool CompressFirst = false,
    CloudUploadCompression? RememberedCompression = null);

// A small modal upload sheet.
public partial class UploadOptionsDialog : Window
{
    private readonly UploadOptionsDialogModel _model;

    private UploadOptionsDialog(Window? owner, UploadOptionsDialogModel model)
    {
        InitializeComponent();
        Owner = owner;
        _model = model;
        DataContext = model;
        // Focus waits for Loaded because the title box cannot take focus before the window is
        // shown. Selecting all lets typing replace the suggested name at once.
        Loaded += (_, _) =>
        {
            TitleBox.Focus();
            TitleBox.SelectAll();
        };
    }

    // Opens the sheet for one reviewed upload and returns what to publish, or null if it was cancelled.
    public static UploadOptionsResult? Show(
        Window? owner,
        ClipItem clip,
        CloudPolicy policy,
        CloudAccount? account,
        CloudClipAudience defaultAudience,
        bool offersTags,
        CloudUploadCompressionDecision compression = CloudUploadCompressionDecision.FullQuality,
        long sourceBytes = 0)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var options = CloudAudienceRules.Evaluate(policy, account, clip.IsScreenshot);
        var model = new UploadOptionsDialogModel(options, defaultAudience, clip.DisplayName, clip.Tags, clip.IsScreenshot, offersTags)
        {
            Clip = clip,
            Compression = clip.IsVideo ? compression : CloudUploadCompressionDecision.FullQuality,
            SourceBytes = sourceBytes,
            EstimatedCompressedBytes = CloudUploadCompressionRules.EstimateCompressedBytes(sourceBytes, clip.Duration)
        };
        var dialog = new UploadOptionsDialog(owner, model);
        // The result is read only after an accepted close. Cancel, Escape and the X button all set
        // DialogResult to false, which returns null.
        return dialog.ShowDialog() == true ? model.Result : null;
    }

    private void OnUploadClick(object sender, RoutedEventArgs e)
    {
        if (!_model.Validate())
        {
            // Focus goes to the first invalid field in top-to-bottom order, title before tags.
            if (_model.HasTitleError)
            {
                TitleBox.Focus();
            }
            else if (_model.HasTagsError)
            {
                TagsBox.Focus();
            }
            return;
        }
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        // Escape is marked handled so it does not also reach the owner window once the dialog
        // closes.
        e.Handled = true;
        DialogResult = false;
    }

    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}

// The sheet's state. Split from the window so the rules — title validation, tags and the selected
// audience — can be exercised without a window.
public sealed class UploadOptionsDialogModel : ObservableObject
{
    public const string CompressionExplanation = "Compressing uses less of your Cloud storage and daily upload limit, uploads faster and uses less data on capped internet. The trade-off: slightly lower quality, and it takes a moment on this PC first. Your original clip is never changed.";

    private string _titleText;
    private string? _titleError;
    private string _tagsText;
    private ClipTagParseResult _tags;
    private CloudAudienceOption? _selected;
    private bool _compressSelected;
    private bool _rememberCompression;

    // An option that is unavailable is not selectable here, even if the `default` passed in is that
    // audience. The sheet then falls back to Private when it is available, and otherwise to the first
    // available option.
    public UploadOptionsDialogModel(
        IReadOnlyList<CloudAudienceOption> options,
        CloudClipAudience defaultAudience,
        string? title,
        IReadOnlyList<string>? tags,
        bool isScreenshot,
        bool offersTags)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
        IsScreenshot = isScreenshot;
        OffersTags = offersTags;
        _titleText = title ?? string.Empty;
        // The initial title is validated at once, so a bad suggested name disables Upload before
        // any keystroke.
        _titleError = CloudViewModel.GetTitleValidationError(_titleText);
        // When tags are not offered, the text stays empty so stored tags cannot produce a hidden
        // error that blocks Upload.
        _tagsText = offersTags ? ClipTags.Format(ClipTags.NormalizeStored(tags)) : string.Empty;
        _tags = ClipTags.Parse(_tagsText);
        // Fallback order: the default audience if available, then Private if available, then the
        // first available option. With none available, selection stays null and Upload stays
        // disabled.
        var selected = options.FirstOrDefault(option => option.Audience == defaultAudience && option.IsAvailable)
            ?? options.FirstOrDefault(option => option.Audience == CloudClipAudience.Private && option.IsAvailable)
            ?? options.FirstOrDefault(option => option.IsAvailable);
        foreach (var option in options)
        {
            option.IsSelected = ReferenceEquals(option, selected);
            // The model subscribes to every option so it can enforce single selection itself,
            // since the radio buttons live in separate item templates.
            option.PropertyChanged += OnOptionChanged;
        }

        _selected = selected;
    }

    // Every option the account can see, in display order. Unavailable ones carry their reason.
    public IReadOnlyList<CloudAudienceOption> Options { get; }

    public bool IsScreenshot { get; }

    // The clip being uploaded, when the caller supplies it.
    public ClipItem? Clip { get; init; }

    public bool HasClip => Clip is not null;

    // The game the capture belongs to, by name. Empty for footage recorded while no game was reported.
    public string GameName => Clip?.GameName ?? string.Empty;

    // The thumbnail's stand-in wording.
    public string PlaceholderLabel => IsScreenshot ? "SCREENSHOT" : string.Empty;

    public string DurationText
    {
        get
        {
            var clip = Clip;
            // A zero or negative duration counts as unknown and hides the duration line, rather
            // than showing "0:00".
            return clip is { IsVideo: true, Duration.TotalSeconds: > 0 } played
                ? CloudClipRow.FormatDuration((long)played.Duration.TotalMilliseconds)
                : string.Empty;
        }
    }

    public bool HasDuration => DurationText.Length > 0;

    public bool OffersTags { get; }

    public CloudAudienceOption? Selected => _selected;

    public string DialogTitle => IsScreenshot ? "Upload screenshot" : "Upload clip";

    public string PromptText => IsScreenshot
        ? "Name the screenshot and choose who can see it."
        : "Name the clip and choose who can see it.";

    public string NoteText => IsScreenshot
        ? "Flashback uploads a copy with hidden file details such as text notes and camera data removed. Your original screenshot is never changed."
        : Compression != CloudUploadCompressionDecision.Compress
            ? "Flashback makes a browser-ready upload copy only if needed. Your original local clip is never replaced."
            : "Flashback compresses a smaller copy on this PC first, as set on the Cloud page. Your original local clip is never replaced.";

    // This video's own Cloud compression decision.
    public CloudUploadCompressionDecision Compression { get; init; }

    // The size of what would be sent without compressing. Zero while the clip's size is unknown (for
    // example its file is gone), in which case the full-quality choice says so instead of showing "0 B".
    public long SourceBytes { get; init; }

    // Gives "about N or less" explanatory text for the optional choice. Null without a known duration and
    // size, which keeps the size words rather than printing a guessed number.
    public long? EstimatedCompressedBytes { get; init; }

    // Whether this video has a real choice to offer. Screenshots always skip compression.
    public bool OffersCompression => !IsScreenshot && Compression == CloudUploadCompressionDecision.FullQualityFallback;

    // Kept with the rest of the sheet's observable state rather than in edit control events.
    public bool IsCompressSelected
    {
        get => _compressSelected;
        set
        {
            if (!SetProperty(ref _compressSelected, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsFullQualitySelected));
            // Result is recomputed from these fields, so each setter that feeds it raises Result's
            // change notification too.
            OnPropertyChanged(nameof(Result));
        }
    }

    public bool IsFullQualitySelected
    {
        get => !_compressSelected;
        // Both radio buttons map onto one field, so exactly one of them is always checked.
        set => IsCompressSelected = !value;
    }

    public bool RememberCompressionChoice
    {
        get => _rememberCompression;
        set
        {
            if (SetProperty(ref _rememberCompression, value))
            {
                OnPropertyChanged(nameof(Result));
            }
        }
    }

    public string FullQualityDetailText => SourceBytes <= 0
        ? "Sends the clip as it is."
        : "Sends the clip as it is (" + CloudClip.FormatBytes(SourceBytes) + ").";

    public string CompressDetailText => EstimatedCompressedBytes is { } estimatedBytes
        ? "About " + CloudClip.FormatBytes(estimatedBytes) + " or less, up to 1080p and 60 fps."
        : "A smaller copy, up to 1080p and 60 fps.";

    // Compress always compresses first; FullQualityFallback follows the owner's choice.
    private bool CompressFirst => Compression switch
    {
        CloudUploadCompressionDecision.Compress => true,
        CloudUploadCompressionDecision.FullQualityFallback => _compressSelected,
        _ => false
    };

    /// <summary>
    /// A choice is remembered only when a real choice was offered. For Compress or FullQuality it is
    /// null even if the box was ticked.
    /// </summary>
    private CloudUploadCompression? RememberedCompression => OffersCompression && _rememberCompression
        ? _compressSelected ? CloudUploadCompression.AlwaysCompress : CloudUploadCompression.AlwaysFullQuality
        : null;

    // Bound to the sheet's one title box. Writing a new value re-validates at once, so the error
    // line and the Upload button's state never lag behind a keystroke.
    public string TitleText
    {
        get => _titleText;
        set
        {
            if (!SetProperty(ref _titleText, value ?? string.Empty))
            {
                return;
            }
            TitleError = CloudViewModel.GetTitleValidationError(_titleText);
        }
    }

    public string? TitleError
    {
        get => _titleError;
        private set
        {
            if (!SetProperty(ref _titleError, value))
            {
                return;
            }
            OnPropertyChanged(nameof(HasTitleError));
            OnPropertyChanged(nameof(CanUpload));
        }
    }

    public bool HasTitleError => _titleError is not null;

    // Bound to the tag box; every change re-parses the tags and refreshes their error.
    public string TagsText
    {
        get => _tagsText;
        set
        {
            if (!SetProperty(ref _tagsText, value ?? string.Empty))
            {
                return;
            }
            _tags = ClipTags.Parse(_tagsText);
            OnPropertyChanged(nameof(TagsError));
            OnPropertyChanged(nameof(HasTagsError));
            OnPropertyChanged(nameof(CanUpload));
        }
    }

    /// <summary>
    /// Tag errors are suppressed when tags are hidden, since the user could not see or fix them.
    /// </summary>
    public string? TagsError => OffersTags ? _tags.Error : null;

    public bool HasTagsError => TagsError is not null;

    // Upload stays off while any field is invalid or no option is chosen — the dialog never hands
    // the caller a result it would then have to reject a second time.
    public bool CanUpload => _titleError is null && !HasTagsError && _selected?.IsAvailable == true;

    // The caller's entire contract is this one value (or null when cancelled). The title is trimmed;
    // the tags come out parsed, and only when the caller offered them.
    public UploadOptionsResult? Result => CanUpload
        ? new UploadOptionsResult(
            _titleText.Trim(),
            _selected!.Audience,
            OffersTags && _tags.Tags.Count > 0 ? _tags.Tags : null,
            CompressFirst,
            RememberedCompression)
        : null;

    public bool Validate()
    {
        // Validation reruns on submit and raises tag notifications, so errors appear even if the
        // user never edited a field.
        TitleError = CloudViewModel.GetTitleValidationError(_titleText);
        OnPropertyChanged(nameof(TagsError));
        OnPropertyChanged(nameof(HasTagsError));
        return CanUpload;
    }

    // Selects the given audience when it is offered and available.
    public void Select(CloudClipAudience audience)
    {
        var option = Options.FirstOrDefault(candidate => candidate.Audience == audience);
        if (option?.IsAvailable == true)
        {
            // Clearing the other options is left to OnOptionChanged, which keeps single selection.
            option.IsSelected = true;
        }
    }

    private void OnOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CloudAudienceOption.IsSelected)
            || sender is not CloudAudienceOption option)
        {
            return;
        }
        if (option.IsSelected)
        {
            _selected = option;
            // Setting the others to false re-enters this handler. That re-entry does not clear
            // _selected because they are not the current selection.
            foreach (var other in Options.Where(other => !ReferenceEquals(other, option)))
            {
                other.IsSelected = false;
            }
        }
        else if (ReferenceEquals(_selected, option))
        {
            // Unchecking the current option leaves nothing selected, which disables Upload rather
            // than keeping a stale audience.
            _selected = null;
        }
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(CanUpload));
        OnPropertyChanged(nameof(Result));
    }
}
