using Flashback.Infrastructure.Cloud;

namespace Flashback.App.ViewModels;

/// <summary>
/// The rows of one game, when My clips is grouped by game. Clips without a game share the
/// "Other" group, which always comes last.
/// </summary>
public sealed class CloudClipGroup
{
    private readonly CloudClipRowAbilities _abilities;

    internal CloudClipGroup(string name, IReadOnlyList<CloudClipRow> rows, CloudClipRowAbilities abilities, bool isFirst)
    {
        Name = name;
        Rows = rows ?? throw new ArgumentNullException(nameof(rows));
        _abilities = abilities;
        IsFirst = isFirst;
        IsOther = rows.All(row => string.IsNullOrWhiteSpace(row.Clip.Game?.Name));
        // The server can change a whole game at once only when every row names the same game key.
        var keys = rows.Select(row => row.Clip.Game?.Key).Distinct(StringComparer.Ordinal).ToList();
        GameKey = !IsOther && keys.Count == 1 ? keys[0] : null;
    }

    /// <summary>Groups compare by content, so an unchanged group keeps its instance and its bound list.</summary>
    internal static IEqualityComparer<CloudClipGroup> SameContent { get; } = new ContentComparer();

    public string Name { get; }
    public IReadOnlyList<CloudClipRow> Rows { get; }
    public bool IsFirst { get; }
    public bool IsOther { get; }

    /// <summary>The game's stable key on the server, or null for clips without one game key.</summary>
    public string? GameKey { get; }

    public string CountText => Rows.Count == 1 ? "1 clip" : $"{Rows.Count:N0} clips";

    public bool CanSetVisibility => _abilities.AudienceControls && Rows.Count > 0;

    public override string ToString() => Name;

    private sealed class ContentComparer : IEqualityComparer<CloudClipGroup>
    {
        public bool Equals(CloudClipGroup? x, CloudClipGroup? y) =>
            ReferenceEquals(x, y)
            || x is not null && y is not null
                && string.Equals(x.Name, y.Name, StringComparison.Ordinal)
                && x.IsFirst == y.IsFirst
                && x._abilities == y._abilities
                && x.Rows.SequenceEqual(y.Rows, ReferenceEqualityComparer.Instance);

        public int GetHashCode(CloudClipGroup group) => StringComparer.Ordinal.GetHashCode(group.Name);
    }
}
