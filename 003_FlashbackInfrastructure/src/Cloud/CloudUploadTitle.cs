namespace Flashback.Infrastructure.Cloud;

/// <summary>The rules for a clip's title on Flashback Cloud, shared by upload and rename.</summary>
public static class CloudUploadTitle
{
    public const int MaximumLength = 100;

    /// <summary>Why the title can't be used, or null when it can. Surrounding spaces don't count.</summary>
    public static string? GetValidationError(string? title)
    {
        string trimmed = title?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return "Enter a title.";
        if (trimmed.Length > MaximumLength) return $"Titles can be up to {MaximumLength} characters.";
        return trimmed.Any(char.IsControl) ? "Titles can't contain line breaks or other control characters." : null;
    }

    /// <summary>The title as sent: trimmed, and refused with the reason when it breaks a rule.</summary>
    public static string Normalize(string? title) =>
        GetValidationError(title) is { } error ? throw new InvalidOperationException(error) : title!.Trim();
}
