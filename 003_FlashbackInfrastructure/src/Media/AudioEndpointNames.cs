using System;
using System.Collections.Generic;
using NAudio.CoreAudioApi;

namespace Flashback.Infrastructure.Media;

/// <summary>The friendly name of every audio endpoint Windows knows about, in every state, with both the endpoint's and the device's friendly name.</summary>
public static class AudioEndpointNames
{
    /// <summary>
    /// Never throws: a failure while listing devices ends the walk and returns whatever names were
    /// gathered so far, possibly none. Names may repeat, since one device can report the same
    /// endpoint and device name.
    /// </summary>
    public static IReadOnlyList<string> GetAll()
    {
        var names = new List<string>();
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.All))
            using (device)
            {
                TryAdd(names, () => device.FriendlyName);
                TryAdd(names, () => device.DeviceFriendlyName);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
        return names;
    }

    /// <summary>
    /// Each property is read on its own, so one unreadable name does not lose the other; empty and
    /// null names are skipped.
    /// </summary>
    private static void TryAdd(List<string> names, Func<string> read)
    {
        try
        {
            var name = read();
            if (name is { Length: > 0 }) names.Add(name);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }
}
