using Flashback.App.Services;
using Flashback.Core.Models;
using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// One of the account's own cloud clips as My clips shows it: the clip, whether it is selected,
/// its local copy, and which of the row's actions the server and the clip's state allow.
/// </summary>
/// <remarks>
/// Rows are reused across rebuilds while the abilities stay the same, so a later
/// <see cref="Update"/> swaps in the server's newer copy of the same clip and raises every value
/// that reads it.
/// </remarks>
public sealed class CloudClipRow : ObservableObject
{
    private readonly CloudClipRowAbilities _abilities;
    private readonly Action<CloudClipRow, bool>? _selectionChanged;
    private CloudClip _clip;
    private CloudLocalCopy? _localCopy;
    private bool _isSelected;
    private int _linkCopiedMark;
    private bool _isLinkCopied;

    internal CloudClipRow(
        CloudClip clip,
        CloudClipRowAbilities abilities,
        bool isSelected,
        Action<CloudClipRow, bool>? selectionChanged,
        CloudLocalCopy? localCopy = null)
    {
        _clip = clip ?? throw new ArgumentNullException(nameof(clip));
        _abilities = abilities;
        _isSelected = isSelected && abilities.AudienceControls;
        _selectionChanged = selectionChanged;
        _localCopy = localCopy;
    }

    public CloudClip Clip => _clip;
    public string Id => _clip.Id;
    public string Title => string.IsNullOrWhiteSpace(_clip.Title) ? "Untitled clip" : _clip.Title;
    public string GameName => _clip.GameName;
    public bool IsImage => _clip.IsImage;
    public bool IsVideo => !_clip.IsImage;
    public bool HasShareUrl => _clip.HasShareUrl;
    public bool IsPinned => _clip.Pinned;
    public string StateText => _clip.StateText;
    public string DetailText => _clip.DetailText;
    public string DurationText => IsVideo && _clip.DurationMs > 0 ? FormatDuration(_clip.DurationMs) : string.Empty;
    public string AudienceGlyph => _clip.AudienceValue is { } audience ? GlyphFor(audience) : string.Empty;

    /// <summary>The copy of this clip in the local library, or null when there is none.</summary>
    public CloudLocalCopy? LocalCopy => _localCopy;
    public bool HasLocalCopy => _localCopy is not null;

    private bool IsReady => _clip.Status == "ready";

    /// <summary>Selection feeds the bulk actions, which exist only with audience controls.</summary>
    public bool CanSelect => _abilities.AudienceControls;

    /// <summary>
    /// Bound two-way to the row's check box. A change made here is reported to the owner, which
    /// keeps the selection; <see cref="SetSelected"/> is the owner's own way in and reports nothing.
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            var selected = value && CanSelect;
            if (SetProperty(ref _isSelected, selected))
            {
                _selectionChanged?.Invoke(this, selected);
            }
        }
    }

    public bool CanEditTags => _abilities.Tags && IsReady && !_clip.Restricted;
    public bool CanToggleReactions => _abilities.Reactions && IsReady && !_clip.Restricted;
    public bool CanPin => _abilities.Pins && IsReady && !_clip.Restricted;

    /// <summary>Only a live share link can be replaced by a new one.</summary>
    public bool CanGetNewLink => IsReady && _clip.HasShareUrl;

    /// <summary>Whether the clip's page can show it: anyone for a link or public clip, and
    /// otherwise only when signing in on the website is available.</summary>
    public bool CanOpen =>
        IsReady
        && !string.IsNullOrWhiteSpace(_clip.PageUrl)
        && (_clip.AudienceValue is not { } audience
            || CloudAudience.OpensForAnyoneWithLink(audience)
            || _abilities.WebSignin);

    /// <summary>Whether Flashback's own player can show the clip.</summary>
    public bool CanWatch => _abilities.Watch && IsReady && !_clip.MediaPending;

    /// <summary>The poster opens the web page only when the clip can't be watched in Flashback.</summary>
    public bool OpensOnWeb => !CanWatch && CanOpen;
    public bool ShowsPosterAction => OpensOnWeb || CanWatch;

    public bool ShowsCopyLink => _clip.HasShareUrl && !_clip.Restricted;
    public bool IsLinkCopied => _isLinkCopied;
    public string CopyLinkText => _isLinkCopied ? CloudViewModel.LinkCopiedText : "Copy link";

    /// <summary>Shows the "copied" state and returns the mark that may clear it again.</summary>
    public int MarkLinkCopied()
    {
        var mark = ++_linkCopiedMark;
        SetLinkCopied(true);
        return mark;
    }

    /// <summary>Clears the "copied" state, unless a newer copy has marked the row since.</summary>
    public void ClearLinkCopied(int mark)
    {
        if (mark == _linkCopiedMark)
        {
            SetLinkCopied(false);
        }
    }

    private void SetLinkCopied(bool value)
    {
        if (SetProperty(ref _isLinkCopied, value, nameof(IsLinkCopied)))
        {
            OnPropertyChanged(nameof(CopyLinkText));
        }
    }

    public void SetSelected(bool selected) =>
        SetProperty(ref _isSelected, selected && CanSelect, nameof(IsSelected));

    public void SetLocalCopy(CloudLocalCopy? localCopy)
    {
        if (SetProperty(ref _localCopy, localCopy, nameof(LocalCopy)))
        {
            OnPropertyChanged(nameof(HasLocalCopy));
        }
    }

    /// <summary>Takes the server's newer copy of the same clip; every value reading it is raised.</summary>
    public void Update(CloudClip clip)
    {
        ArgumentNullException.ThrowIfNull(clip);
        if (ReferenceEquals(_clip, clip))
        {
            return;
        }

        _clip = clip;
        // An empty name raises every property of the row.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Why who can see a clip can't be changed right now, or null when it can: the service must
    /// offer audience controls, and the clip must be finished and not under review.
    /// </summary>
    public static string? AudienceLockReason(CloudClip clip, bool audienceControls)
    {
        ArgumentNullException.ThrowIfNull(clip);
        var noun = clip.IsImage ? "screenshot" : "clip";
        if (!audienceControls)
        {
            return "Flashback Cloud doesn't offer visibility choices yet.";
        }

        return clip.Status switch
        {
            "ready" when clip.Restricted => $"This {noun} is under review, so who can see it can't change.",
            "ready" => null,
            "uploading" => $"This {noun} is still finishing its upload. Try again in a moment.",
            "deleting" => $"This {noun} is being removed.",
            _ => $"This {noun} isn't available right now.",
        };
    }

    /// <summary>A duration in milliseconds as the player shows it: "1:15", or "1:02:05" from an hour.</summary>
    public static string FormatDuration(long milliseconds) =>
        CloudClipCardViewModel.FormatDuration(TimeSpan.FromMilliseconds(Math.Max(0, milliseconds)));

    /// <summary>The icon (Segoe MDL2 Assets) for an audience, shared by the library, the sheets and the player.</summary>
    public static string GlyphFor(CloudClipAudience audience) => audience switch
    {
        CloudClipAudience.Private => "\uE72E",
        CloudClipAudience.Friends => "\uE716",
        CloudClipAudience.Unlisted => "\uE71B",
        CloudClipAudience.Public => "\uE774",
        _ => "\uE8D7",
    };
}
