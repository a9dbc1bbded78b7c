/*
 * Wraps the native RNNoise library for frame-by-frame denoising. The first TryCreate loads the
 * library and four exports into static fields shared by all instances, and _users counts live
 * instances so the last Dispose frees the library. One lock covers loading, creation and disposal,
 * and each instance owns one native state that Process hands to the library.
 */
using System.Runtime.InteropServices;

namespace Flashback.Infrastructure.Media;

internal sealed class RnnoiseDenoiser : IMicrophoneFrameDenoiser
{
    internal const string LibraryFileName = "flashback_rnnoise.dll";
    internal const int SampleRate = 48_000;
    /// <summary>
    /// Fixed delay reported through DelaySamples to callers such as DenoisingPcmStream, which drops
    /// this many leading output samples.
    /// </summary>
    internal const int MeasuredDelaySamples = 960;
    private static readonly Lock Gate = new();
    private static nint _library;
    private static int _users;
    private static CreateFunction? _create;
    private static DestroyFunction? _destroy;
    private static ProcessFunction? _process;
    private static int _frameSize;
    private nint _state;

    /// <summary>
    /// When set, replaces the default location beside the application's base directory.
    /// </summary>
    internal static string? LibraryPathOverride { get; set; }

    private RnnoiseDenoiser(nint state, int frameSize)
    {
        _state = state;
        FrameSize = frameSize;
    }

    public int FrameSize { get; }
    public int DelaySamples => MeasuredDelaySamples;

    internal static string LibraryPath =>
        LibraryPathOverride ?? Path.Combine(AppContext.BaseDirectory, LibraryFileName);

    public static RnnoiseDenoiser? TryCreate(out string? failure)
    {
        using var gate = Gate.EnterScope();
        try
        {
            // Only the first instance loads the library; later ones reuse the resolved exports and
            // frame size.
            if (_users == 0)
            {
                var path = LibraryPath;
                if (!File.Exists(path))
                {
                    failure = $"{LibraryFileName} is missing.";
                    return null;
                }

                _library = NativeLibrary.Load(path);
                _create = Marshal.GetDelegateForFunctionPointer<CreateFunction>(
                    NativeLibrary.GetExport(_library, "rnnoise_create"));
                _destroy = Marshal.GetDelegateForFunctionPointer<DestroyFunction>(
                    NativeLibrary.GetExport(_library, "rnnoise_destroy"));
                _process = Marshal.GetDelegateForFunctionPointer<ProcessFunction>(
                    NativeLibrary.GetExport(_library, "rnnoise_process_frame"));
                _frameSize = Marshal.GetDelegateForFunctionPointer<FrameSizeFunction>(
                    NativeLibrary.GetExport(_library, "rnnoise_get_frame_size"))();
            }

            // A zero handle or frame size counts as failure, and if no other instance exists the
            // library is released again, so a failed first attempt leaves nothing loaded.
            var state = _create!(0);
            if (state == 0 || _frameSize <= 0)
            {
                ReleaseLibraryIfUnused();
                failure = "RNNoise could not start.";
                return null;
            }

            // The user count rises only once a state exists, matching the decrement in Dispose.
            _users++;
            failure = null;
            return new RnnoiseDenoiser(state, _frameSize);
        }
        catch (Exception exception) when (
            exception is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException or IOException or
            UnauthorizedAccessException or ArgumentException)
        {
            // Loading errors of these kinds become a failure message instead of an exception;
            // other exceptions propagate.
            ReleaseLibraryIfUnused();
            failure = $"{LibraryFileName} could not be loaded: {exception.Message}";
            return null;
        }
    }

    internal static bool IsLibraryLoaded
    {
        get
        {
            using var gate = Gate.EnterScope();
            return _library != 0;
        }
    }

    public void Process(float[] output, float[] input)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(input);
        // Arrays shorter than a frame are refused before reaching native code; longer ones are
        // passed whole.
        if (output.Length < FrameSize || input.Length < FrameSize)
        {
            throw new ArgumentException("RNNoise works on whole frames.");
        }
        ObjectDisposedException.ThrowIf(_state == 0, this);
        // The value the native call returns is not used.
        _process!(_state, output, input);
    }

    public void Dispose()
    {
        using var gate = Gate.EnterScope();
        // A zeroed state marks an instance already disposed, so a second Dispose neither destroys
        // the state nor lowers the count again.
        if (_state == 0)
        {
            return;
        }
        _destroy!(_state);
        _state = 0;
        _users--;
        ReleaseLibraryIfUnused();
    }

    private static void ReleaseLibraryIfUnused()
    {
        // The library stays loaded while any instance is alive, and one never loaded needs no
        // freeing.
        if (_users > 0 || _library == 0)
        {
            return;
        }
        NativeLibrary.Free(_library);
        _library = 0;
        _create = null;
        _destroy = null;
        _process = null;
        _frameSize = 0;
    }

    /// <summary>
    /// Cdecl delegate types matching the exports resolved in TryCreate.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CreateFunction(nint model);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DestroyFunction(nint state);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FrameSizeFunction();

    /// <summary>
    /// The output array is marked to be copied back from native code and the input to be copied in.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate float ProcessFunction(
        nint state,
        [Out] float[] output,
        [In] float[] input);
}
