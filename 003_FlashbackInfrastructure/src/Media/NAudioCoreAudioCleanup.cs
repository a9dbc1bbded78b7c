/*
 * Disposes NAudio WASAPI wrapper objects and then fully releases the COM objects they held, which
 * are read from private fields by reflection. Each public method reads those field values before
 * calling the wrapper's Dispose, so the references are in hand whatever Dispose does to the
 * fields. The COM objects are released in a finally block, so they are freed even when Dispose
 * throws. Every field lookup runs once during static initialization, and a missing field makes the
 * type fail to initialize. ReclaimReleasedCaptureResources is separate and forces a full
 * collection plus a finalizer pass.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// NAudio's WASAPI wrappers retain COM interface pointers in private fields.
/// After disposing a wrapper, the RCWs it held are final-released explicitly.
/// </summary>
internal static class NAudioCoreAudioCleanup
{
    /// <summary>
    /// Only private instance fields are searched, because every target below is an internal field
    /// of an NAudio type.
    /// </summary>
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Resolved once when the class initializes; if any name is absent, RequireField throws and the
    /// whole type becomes unusable.
    /// </summary>
    private static readonly FieldInfo MmDeviceInterfaceField =
        RequireField(typeof(MMDevice), "deviceInterface");
    private static readonly FieldInfo MmDeviceCollectionInterfaceField =
        RequireField(typeof(MMDeviceCollection), "mmDeviceCollection");
    private static readonly FieldInfo AudioSessionManagerInterfaceField =
        RequireField(typeof(AudioSessionManager), "audioSessionInterface");
    private static readonly FieldInfo SessionCollectionEnumeratorField =
        RequireField(typeof(SessionCollection), "audioSessionEnumerator");
    private static readonly FieldInfo AudioSessionControlInterfaceField =
        RequireField(typeof(AudioSessionControl), "audioSessionControlInterface");
    private static readonly FieldInfo WasapiCaptureAudioClientField =
        RequireField(typeof(WasapiCapture), "audioClient");
    private static readonly FieldInfo WasapiCaptureFrameEventField =
        RequireField(typeof(WasapiCapture), "frameEventWaitHandle");
    private static readonly FieldInfo AudioClientInterfaceField =
        RequireField(typeof(AudioClient), "audioClientInterface");
    private static readonly FieldInfo AudioClientCaptureClientField =
        RequireField(typeof(AudioClient), "audioCaptureClient");
    private static readonly FieldInfo AudioCaptureClientInterfaceField =
        RequireField(typeof(AudioCaptureClient), "audioCaptureClientInterface");

    /// <summary>
    /// Always true, because touching the class at all requires every RequireField call above to
    /// have succeeded.
    /// </summary>
    internal static bool BindingsAvailable => true;

    public static void DisposeDevice(MMDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Captured before Dispose so the COM reference can still be released afterwards.
        object? deviceInterface = MmDeviceInterfaceField.GetValue(device);
        try
        {
            device.Dispose();
        }
        finally
        {
            // Runs even if device.Dispose throws, so the device interface is never left holding
            // references.
            FinalRelease(deviceInterface);
        }
    }

    public static void ReleaseDeviceCollection(MMDeviceCollection collection)
    {
        ArgumentNullException.ThrowIfNull(collection);
        // The collection is not disposed here; only its underlying COM enumerator is released.
        FinalRelease(MmDeviceCollectionInterfaceField.GetValue(collection));
    }

    public static void DisposeSessionManager(AudioSessionManager manager, SessionCollection? sessions)
    {
        ArgumentNullException.ThrowIfNull(manager);
        object? managerInterface = AudioSessionManagerInterfaceField.GetValue(manager);
        // Sessions is optional; passing null skips the enumerator release.
        object? enumerator = sessions is null
            ? null
            : SessionCollectionEnumeratorField.GetValue(sessions);
        try
        {
            manager.Dispose();
        }
        finally
        {
            // The enumerator is released before the manager interface; both calls no-op on null.
            FinalRelease(enumerator);
            FinalRelease(managerInterface);
        }
    }

    public static void DisposeSessionControl(AudioSessionControl control)
    {
        ArgumentNullException.ThrowIfNull(control);
        object? sessionControl = AudioSessionControlInterfaceField.GetValue(control);
        try
        {
            control.Dispose();
        }
        finally
        {
            FinalRelease(sessionControl);
        }
    }

    public static void DisposeCapture(WasapiCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        // The cast yields null when the field is unset, and the null-conditional dispose below
        // then does nothing.
        EventWaitHandle? frameEvent = WasapiCaptureFrameEventField.GetValue(capture) as EventWaitHandle;
        // Takes both the audio client interface and its capture client interface before the
        // capture object is disposed.
        AudioClientResources client = SnapshotAudioClient(
            WasapiCaptureAudioClientField.GetValue(capture) as AudioClient);
        try
        {
            capture.Dispose();
        }
        finally
        {
            frameEvent?.Dispose();
            // The capture client interface is released before the audio client interface.
            FinalRelease(client.CaptureClientInterface);
            FinalRelease(client.AudioClientInterface);
        }
    }

    public static void DisposeAudioClient(AudioClient audioClient)
    {
        ArgumentNullException.ThrowIfNull(audioClient);
        AudioClientResources client = SnapshotAudioClient(audioClient);
        try
        {
            audioClient.Dispose();
        }
        finally
        {
            FinalRelease(client.CaptureClientInterface);
            FinalRelease(client.AudioClientInterface);
        }
    }

    public static void ReclaimReleasedCaptureResources()
    {
        // A blocking, non-compacting collection of every generation, then a wait, so pending
        // finalizers have finished before this returns.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: false);
        GC.WaitForPendingFinalizers();
    }

    private static AudioClientResources SnapshotAudioClient(AudioClient? audioClient)
    {
        if (audioClient is null)
        {
            // The default struct holds two nulls, which makes both later FinalRelease calls do
            // nothing.
            return default;
        }

        // If no capture client exists, or the field holds another type, its interface is recorded
        // as null.
        AudioCaptureClient? captureClient =
            AudioClientCaptureClientField.GetValue(audioClient) as AudioCaptureClient;
        return new AudioClientResources(
            AudioClientInterfaceField.GetValue(audioClient),
            captureClient is null ? null : AudioCaptureClientInterfaceField.GetValue(captureClient));
    }

    private static void FinalRelease(object? value)
    {
        // Null values and ordinary managed objects are skipped, since FinalReleaseComObject
        // accepts only COM objects.
        if (value is null || !Marshal.IsComObject(value))
        {
            return;
        }

        try
        {
            // Drops the runtime wrapper's reference count to zero in one call, however many
            // references were added.
            Marshal.FinalReleaseComObject(value);
        }
        catch (InvalidComObjectException)
        {
            // A previous owner already completed the synchronous release.
        }
    }

    private static FieldInfo RequireField(Type type, string name)
    {
        // The exception names the type and field, which shows exactly which lookup failed.
        return type.GetField(name, InstanceFields) ?? throw new MissingFieldException(type.FullName, name);
    }

    /// <summary>
    /// Raw COM references snapshotted from an AudioClient so they can be released after it is
    /// disposed.
    /// </summary>
    private readonly record struct AudioClientResources(
        object? AudioClientInterface,
        object? CaptureClientInterface);
}
