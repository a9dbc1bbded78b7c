using System.Collections.Generic;
using System.Globalization;

namespace Flashback.App.ViewModels;

/// <summary>
/// One button in a card's reaction row, in the API's fixed set.
/// </summary>
/// <remarks>
/// Split out of <see cref="CloudClipCardViewModel"/> because a button needs to change its own look - and find
/// out whether its name has been read - when its own count or state does, and the card would otherwise have to
/// re-template every button to tell one of them that its count moved by one.
/// </remarks>
public sealed class CloudReactionToggle : ObservableObject
{
    private long _count;
    private bool _isMine;
    private bool _isEnabled = true;

    internal CloudReactionToggle((string id, string emoji, string name) definition)
    {
        Id = definition.id;
        Emoji = definition.emoji;
        Name = definition.name;
    }

    /// <summary>Lower-case; sent as-is to the API.</summary>
    public string Id { get; }

    public string Emoji { get; }

    /// <summary>The human name, for announcing the button rather than the symbol alone.</summary>
    public string Name { get; }

    public long Count
    {
        get => _count;
        internal set
        {
            // Negative counts are clamped to zero, and the derived text is raised only when the
            // stored value actually changed.
            if (SetProperty(ref _count, Math.Max(0, value)))
            {
                OnPropertyChanged(nameof(CountText));
                OnPropertyChanged(nameof(AutomationName));
            }
        }
    }

    public bool IsMine
    {
        get => _isMine;
        internal set
        {
            if (SetProperty(ref _isMine, value))
            {
                // The count text is unchanged here; only the spoken name depends on ownership.
                OnPropertyChanged(nameof(AutomationName));
            }
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        internal set => SetProperty(ref _isEnabled, value);
    }

    public string CountText => Count.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>"Fire, 2. Select to react." - the emoji alone is the whole button, and a symbol has no name.</summary>
    public string AutomationName => IsMine
        ? Name + ", " + CountText + ". You reacted. Select to remove your reaction."
        : Name + ", " + CountText + ". Select to react.";

    /// <summary>
    /// The order here is the order of the buttons in the row, and the ids must match what the API
    /// counts and accepts.
    /// </summary>
    internal static readonly IReadOnlyList<(string id, string emoji, string name)> All =
    [
        ("fire", "🔥", "Fire"),
        ("skull", "💀", "Skull"),
        ("laugh", "😂", "Laughing"),
        ("wow", "😮", "Wow"),
        ("clap", "👏", "Clapping"),
    ];
}
