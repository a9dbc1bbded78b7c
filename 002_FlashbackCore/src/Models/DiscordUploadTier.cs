/*
 * Discord upload tiers, from Free (the zero default) to boosted servers.
 */
namespace Flashback.Core.Models;

public enum DiscordUploadTier
{
    Free,
    NitroBasic,
    Nitro,
    ServerBoostLevel3
}
