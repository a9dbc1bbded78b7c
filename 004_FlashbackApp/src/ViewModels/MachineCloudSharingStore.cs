using Flashback.Core.Models;

namespace Flashback.App.ViewModels;

/// <summary>
/// The machine-wide slot for the cloud sharing settings that were last saved, refreshed after
/// every saved edit so it never holds a value the settings file has since replaced.
/// </summary>
/// <remarks>
/// The sharing settings of this version carry no secret of their own, so the slot keeps the
/// settings as saved; a save that a newer edit has overtaken passes null and leaves it alone.
/// </remarks>
internal static class MachineCloudSharingStore
{
    private static CloudSharingSettings? _saved;

    /// <summary>The settings last saved on this machine, or null before the first save this run.</summary>
    public static CloudSharingSettings? Current => Volatile.Read(ref _saved);

    /// <summary>Records <paramref name="sharing"/> when it differs from the slot; null means the save was stale.</summary>
    public static void SaveEncryptionKeyIfChanged(CloudSharingSettings? sharing)
    {
        if (sharing is null || sharing == Volatile.Read(ref _saved))
        {
            return;
        }

        Volatile.Write(ref _saved, sharing);
    }
}
