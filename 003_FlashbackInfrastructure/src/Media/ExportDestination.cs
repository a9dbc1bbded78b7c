using System.Globalization;
using System.Text.RegularExpressions;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Finishing an export atomically: writing to a working file <i>next to</i> the destination and moving it into
/// place only once the encoder has closed cleanly. An overwrite an encoder can die inside is impossible to recover
/// from and can destroy a good file the user already has.
/// </summary>
public static partial class ExportDestination
{
    private const int MaximumAttempts = 1000;

    /// <summary>
    /// The most characters one name may use on Windows: NTFS allows 255 UTF-16 code units per path component.
    /// </summary>
    internal const int MaximumFileNameLength = 255;

    /// <summary>
    /// Moves a working file over the destination, or — when the destination is taken and overwriting was not asked
    /// for — to the first free "<i>name</i> (2)", "(3)", … next to it, which is what typed export names promise.
    /// Overwriting unambiguously needs the contrary: no number is appended, so the user gets exactly the file named,
    /// replaced.
    ///
    /// The free name is claimed <i>atomically</i>: the move declines to replace an existing target, and only an
    /// <see cref="IOException"/> for a name that exists sends it to the next number, so two concurrent exports cannot
    /// choose the same name.
    /// </summary>
    public static string MoveIntoPlace(string temporaryPath, string destination, bool replaceExisting)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(temporaryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);

        if (replaceExisting)
        {
            // Overwrite asks for no numbering: the file named is replaced and that exact path
            // returned.
            File.Move(temporaryPath, destination, overwrite: true);
            return destination;
        }

        var directory = Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("The destination folder could not be determined.");
        var extension = Path.GetExtension(destination);
        var stem = Path.GetFileNameWithoutExtension(destination);

        // A name that already ends in " (2)" continues its own numbering instead of becoming " (2) (2)".
        var next = 1;
        // "clip (7)" becomes stem "clip" with next 7, so the first taken candidate moves on to
        // "clip (8)". The pattern allows up to four digits, so the count cannot overflow.
        if (NumberedNamePattern().Match(stem) is { Success: true } match)
        {
            stem = match.Groups["name"].Value;
            next = int.Parse(match.Groups["number"].Value, CultureInfo.InvariantCulture);
        }

        var candidate = destination;
        for (var attempt = 0; attempt < MaximumAttempts; attempt++)
        {
            try
            {
                // overwrite: false makes the target claim atomic; two exports racing for one name
                // see one succeed and the other an IOException.
                File.Move(temporaryPath, candidate, overwrite: false);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate))
            {
                // Taken: the next number is tried. A plain failure moving the file (locking, disk) still propagates.
            }

            next++;
            // The first numbered candidate for a plain "clip.mp4" is "clip (2).mp4", since next
            // starts at 1 and is raised first.
            var numbered = " (" + next.ToString(CultureInfo.InvariantCulture) + ")" + extension;

            // The suffix lengthens the name, so the stem is shortened by the same amount.
            candidate = Path.Combine(directory, Shorten(stem, MaximumFileNameLength - numbered.Length) + numbered);
        }

        throw new IOException("Flashback could not find a free file name for the export. Choose a name with Save As.");
    }

    /// <summary>
    /// A base name shortened so that <paramref name="name"/> with <paramref name="suffix"/> appended fits Windows' file
    /// name limit, keeping whole characters.
    /// </summary>
    public static string FitFileName(string name, string suffix)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(suffix);
        return Shorten(name, MaximumFileNameLength - suffix.Length) + suffix;
    }

    /// <summary>
    /// A working file beside <paramref name="destination"/>: same folder, so the finishing move is a rename on the
    /// same volume.
    /// </summary>
    internal static string CreateWorkingFilePath(string destination, string kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);

        var directory = Path.GetDirectoryName(destination) ?? throw new InvalidOperationException("The destination folder could not be determined.");

        // The destination's own name must fit, and the message names the real limit.
        var name = Path.GetFileName(destination);
        if (name.Length > MaximumFileNameLength)
        {
            throw new PathTooLongException(
                $"The file name is {name.Length.ToString(CultureInfo.InvariantCulture)} characters long, and Windows allows {MaximumFileNameLength.ToString(CultureInfo.InvariantCulture)}. "
                + "Rename the clip, or save it under a shorter name with Save As.");
        }

        var unique = Guid.NewGuid().ToString("N");

        // A leading dot, the kind and a random part keep the working file apart from the destination and from other
        // exports, and the name is shortened so the whole of it fits the limit.
        var suffix = $".{kind}{unique}.partial";
        // The 1 reserves room for the leading dot; the random part keeps its full length and only
        // the stem is cut.
        var stem = Shorten(Path.GetFileNameWithoutExtension(destination), MaximumFileNameLength - 1 - suffix.Length);
        return Path.Combine(directory, "." + stem + suffix);
    }

    /// <summary>
    /// At most <paramref name="room"/> characters, never cut in the middle of a surrogate pair.
    /// </summary>
    private static string Shorten(string name, int room)
    {
        room = Math.Max(0, room);
        if (name.Length <= room)
        {
            return name;
        }

        // Cutting after a high surrogate would leave half a character, so the cut moves one
        // earlier and the result may be one shorter than room.
        var cutAt = room > 0 && char.IsHighSurrogate(name[room - 1]) ? room - 1 : room;

        return name[..cutAt];
    }

    /// <summary>
    /// The conflict number a name already ends in, as in "clip (2)". Asked once per export, not per candidate.
    /// </summary>
    [GeneratedRegex(@"^(?<name>.+) \((?<number>[0-9]{1,4})\)$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberedNamePattern();
}
