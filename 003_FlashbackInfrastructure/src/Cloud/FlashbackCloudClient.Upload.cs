using System.Buffers;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Flashback.Core.Cloud;
using Flashback.Core.Controls;
using Flashback.Core.Sharing;

namespace Flashback.Infrastructure.Cloud;

public sealed partial class FlashbackCloudClient
{
}
