/*
 * Holds the JSON wrapper for a list of blocks, read from its Blocked property.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
    private sealed record BlocksResponse(IReadOnlyList<CloudBlock> Blocked);
}
