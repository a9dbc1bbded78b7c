/*
 * Keeps per-category counts of the values a diagnostic bundle replaced, plus two flags for the
 * user and computer names, and turns them into a readable list. IsEmpty is true only when every
 * count is zero and both flags are false. Describe builds the list in a fixed order and skips
 * categories with a count of zero or less.
 */
using System.Globalization;

namespace Flashback.Infrastructure.Logging;

/// <summary>
/// What a diagnostic bundle replaced with placeholders, by category. Counts say
/// how many local values were seen; they never identify which values.
/// </summary>
public sealed record DiagnosticRedactionSummary(
    int ClipNames,
    int GameNames,
    int DeviceNames,
    int FolderPaths,
    int FileNames,
    int EmailAddresses,
    int NetworkAddresses,
    int AccountIds,
    bool UserName,
    bool ComputerName,
    int Links = 0)
{
    public bool IsEmpty =>
        ClipNames == 0
        && GameNames == 0
        && DeviceNames == 0
        && FolderPaths == 0
        && FileNames == 0
        && EmailAddresses == 0
        && NetworkAddresses == 0
        && AccountIds == 0
        && Links == 0
        && !UserName
        && !ComputerName;

    /// <summary>A plain-language summary, e.g. "2 capture names, your Windows user name, 3 personal folder paths".</summary>
    public string Describe()
    {
        // The order of calls below sets the output order, with the two flags placed between device
        // names and folder paths.
        var parts = new List<string>();
        Count(ClipNames, "capture name", "capture names");
        Count(GameNames, "game name", "game names");
        Count(DeviceNames, "audio device name", "audio device names");
        if (UserName) parts.Add("your Windows user name");
        if (ComputerName) parts.Add("your computer name");
        Count(FolderPaths, "personal folder path", "personal folder paths");
        Count(FileNames, "file name in a path", "file names in paths");
        Count(EmailAddresses, "email address", "email addresses");
        Count(NetworkAddresses, "network address", "network addresses");
        Count(AccountIds, "Windows account ID", "Windows account IDs");
        Count(Links, "link or token", "links or tokens");
        // When no part was added, this returns "nothing" rather than an empty string.
        return parts.Count == 0 ? "nothing" : string.Join(", ", parts);

        void Count(int count, string singular, string plural)
        {
            // The invariant culture keeps the number free of culture-specific formatting; a count
            // of 1 gives "1 capture name" and 3 gives "3 capture names".
            if (count > 0) parts.Add($"{count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? singular : plural)}");
        }
    }
}
