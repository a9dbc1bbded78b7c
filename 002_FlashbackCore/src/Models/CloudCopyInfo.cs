/*
 * Pairs a clip id and account id with an upload time. HasValidShape accepts these only when both
 * ids are 1 to 128 characters without whitespace, control or surrogate characters and UploadedAt
 * is set.
 */
using System.Text.Json.Serialization;

namespace Flashback.Core.Models;

public sealed record CloudCopyInfo(
    string ClipId,
    string AccountId,
    DateTimeOffset UploadedAt)
{
    public const int MaximumIdLength = 128;

    [JsonIgnore]
    public bool HasValidShape =>
        IsValidId(ClipId) && IsValidId(AccountId) && UploadedAt != default;

    private static bool IsValidId(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaximumIdLength)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (char.IsWhiteSpace(character) || char.IsControl(character) || char.IsSurrogate(character))
            {
                return false;
            }
        }

        return true;
    }
}
