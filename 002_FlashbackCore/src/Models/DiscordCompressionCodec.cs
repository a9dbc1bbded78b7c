/*
 * Discord compression codec choice: Compatible (value zero) or Efficient.
 */
namespace Flashback.Core.Models;

public enum DiscordCompressionCodec
{
    Compatible,
    Efficient
}
