using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
}
