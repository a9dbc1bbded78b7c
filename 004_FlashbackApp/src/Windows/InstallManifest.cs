using System.Globalization;
using System.Xml.Linq;

namespace Flashback.App.Windows;

/// <summary>
/// The package description Velopack keeps beside an installed copy (<c>current\sq.version</c>, a
/// nuspec document): which package, which version, and the names shown in Installed apps.
/// </summary>
internal sealed record InstallManifest(string? Id, PackageVersion? Version, string VersionText, string? Title, string? Authors)
{
    /// <summary>Null when the text is not a package description.</summary>
    internal static InstallManifest? Parse(string text)
    {
        try
        {
            var metadata = XDocument.Parse(text).Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "metadata");
            if (metadata is null)
            {
                return null;
            }

            string? Read(string name) => metadata.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value.Trim();
            var versionText = Read("version") ?? string.Empty;
            return new InstallManifest(Read("id"), ParseVersion(versionText), versionText, Read("title"), Read("authors"));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a package version ("0.6.58", "0.6.58-beta.2") or a file version ("0.6.57.0", whose
    /// fourth part is the build number). Null for anything else.
    /// </summary>
    internal static PackageVersion? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var value = text.Trim();
        var dash = value.IndexOf('-');
        var prerelease = dash < 0 ? null : value[(dash + 1)..];
        var parts = (dash < 0 ? value : value[..dash]).Split('.');
        if (parts.Length is < 3 or > 4 || prerelease is "" || (prerelease is not null && parts.Length == 4))
        {
            return null;
        }

        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[index]))
            {
                return null;
            }
        }

        return new PackageVersion(numbers[0], numbers[1], numbers[2], parts.Length == 4 ? numbers[3] : 0, prerelease);
    }
}

/// <summary>A comparable package version; a pre-release sorts before its release.</summary>
internal sealed record PackageVersion(int Major, int Minor, int Patch, int Build = 0, string? Prerelease = null)
    : IComparable<PackageVersion>
{
    public int CompareTo(PackageVersion? other)
    {
        if (other is null)
        {
            return 1;
        }

        var result = (Major, Minor, Patch, Build).CompareTo((other.Major, other.Minor, other.Patch, other.Build));
        if (result != 0 || Prerelease == other.Prerelease)
        {
            return result;
        }

        if (Prerelease is null || other.Prerelease is null)
        {
            return Prerelease is null ? 1 : -1;
        }

        // Dot-separated identifiers compare numerically when both are numbers, otherwise ordinally.
        var left = Prerelease.Split('.');
        var right = other.Prerelease.Split('.');
        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            result = int.TryParse(left[index], out var a) && int.TryParse(right[index], out var b)
                ? a.CompareTo(b)
                : string.CompareOrdinal(left[index], right[index]);
            if (result != 0)
            {
                return result;
            }
        }

        return left.Length.CompareTo(right.Length);
    }

    public static bool operator <(PackageVersion left, PackageVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(PackageVersion left, PackageVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(PackageVersion left, PackageVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(PackageVersion left, PackageVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}{(Build == 0 ? string.Empty : "." + Build)}{(Prerelease is null ? string.Empty : "-" + Prerelease)}";
}
