/*
 * Opens an audio capture of one process tree by asking Windows asynchronously for an audio client
 * on the process loopback device, then hands that client to the timestamp-aligned base class with
 * a fixed 48 kHz, 16-bit stereo format. `Activate` runs first, inside the constructor's base call.
 * It packs the target process and mode into a parameter struct in unmanaged memory and wraps that
 * in a PROPVARIANT blob. It passes both to `ActivateAudioInterfaceAsync` and blocks until
 * `CompletionHandler` reports the result or the timeout passes. Both unmanaged blocks are freed
 * whether activation succeeds, fails or times out.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

/// <summary>
/// Timestamp-aligned capture of what one process tree plays, through Windows' process loopback
/// device (Windows 10 2004 and later).
/// </summary>
internal sealed class ProcessLoopbackCapture : TimestampAlignedWasapiCapture
{
    private const string ProcessLoopbackDevice = @"VAD\Process_Loopback";
    /// <summary>
    /// Measured in 100-nanosecond units, so 200,000 gives a 20 ms buffer.
    /// </summary>
    private const long BufferDurationHundredNanoseconds = 200_000;
    private const int ActivationTypeProcessLoopback = 1;
    private const ushort VariantBlob = 65;
    private static readonly Guid AudioClientInterface = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");

    public ProcessLoopbackCapture(int processId, ProcessLoopbackMode mode)
        : base(
            Activate(processId, mode),
            new WaveFormat(48_000, 16, 2),
            AudioClientStreamFlags.Loopback | AudioClientStreamFlags.AutoConvertPcm,
            BufferDurationHundredNanoseconds,
            "Flashback process capture")
    {
    }

    /// <summary>
    /// Activates an audio client bound to the process tree, waiting at most
    /// <see cref="SeparateAudioSegmentCapture.ProcessLoopbackActivationTimeout"/>.
    /// </summary>
    private static AudioClient Activate(int processId, ProcessLoopbackMode mode)
    {
        // Zero and negative ids are rejected before any unmanaged memory is allocated.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(processId);
        var parameters = new ActivationParameters
        {
            ActivationType = ActivationTypeProcessLoopback,
            TargetProcessId = (uint)processId,
            // 0 includes the target's process tree; it is the only mode Flashback uses.
            LoopbackMode = mode == ProcessLoopbackMode.IncludeTargetProcessTree ? 0 : 1,
        };
        // The struct is copied into unmanaged memory because the PROPVARIANT must point at raw
        // bytes, not at a managed object.
        nint parametersBlob = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParameters>());
        nint variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
        try
        {
            Marshal.StructureToPtr(parameters, parametersBlob, false);
            // The blob's `Size` must match the parameter struct's unmanaged size so the system
            // reads exactly the three fields written above.
            Marshal.StructureToPtr(new BlobVariant
            {
                Type = VariantBlob,
                Size = (uint)Marshal.SizeOf<ActivationParameters>(),
                Data = parametersBlob,
            }, variant, false);
            var handler = new CompletionHandler();
            // With `PreserveSig = false`, a failing HRESULT from starting the activation is thrown
            // here as an exception; a failure of the activation itself arrives later through the
            // handler.
            ActivateAudioInterfaceAsync(ProcessLoopbackDevice, AudioClientInterface, variant, handler, out _);
            // A failed activation surfaces when `Completed.Result` rethrows the exception the
            // handler stored, wrapped in an `AggregateException`.
            if (!handler.Completed.Wait(SeparateAudioSegmentCapture.ProcessLoopbackActivationTimeout))
            {
                throw new TimeoutException("Windows did not open the app's audio in time.");
            }

            // NAudio's `AudioClient` wraps the raw COM interface so the base class can initialize
            // and read it.
            return new AudioClient(handler.Completed.Result);
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            Marshal.FreeHGlobal(parametersBlob);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ActivationParameters
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int LoopbackMode;
    }

    /// <summary>A PROPVARIANT holding a BLOB.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobVariant
    {
        /// <summary>
        /// Blob variants use only the type tag, the byte count and the data pointer; the three
        /// reserved words keep the layout the system expects.
        /// </summary>
        public ushort Type;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public uint Size;
        public nint Data;
    }

    [ComVisible(true)]
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Continuations run asynchronously so code waiting on the task does not run inline on the
        /// COM callback thread.
        /// </summary>
        private readonly TaskCompletionSource<IAudioClient> _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<IAudioClient> Completed => _completed.Task;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                // The activation's own HRESULT comes back as a value and is turned into an
                // exception on the next line.
                operation.GetActivateResult(out int result, out object activated);
                Marshal.ThrowExceptionForHR(result);
                // A failed cast and a failing HRESULT both end in the catch below, so the waiter
                // sees one failed task either way.
                _completed.TrySetResult((IAudioClient)activated);
            }
            catch (Exception failure)
            {
                // `TrySet` keeps a repeated callback from throwing once the task is already
                // finished.
                _completed.TrySetException(failure);
            }
        }
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation);
    }

    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        void GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    /// <summary>
    /// Has no members; implementing it marks the handler as agile, so COM can call it from any
    /// thread without marshaling.
    /// </summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);
}
