using NAudio.Wave;

namespace Flashback.Infrastructure.Media;

public sealed partial class SeparateAudioSegmentCapture
{
    internal sealed partial class WaveCaptureFile
    {
        /// <summary>
        /// Appends a delivered chunk to the track. The live gain is read alongside each chunk at
        /// the frame the chunk starts on. A write failure, such as a full disk, is kept for the
        /// stop to report, and later chunks are dropped.
        /// </summary>
        private void OnDataAvailable(object? sender, WaveInEventArgs args)
        {
            lock (_writeLock)
            {
                if (_sealed || _disposed || _writeFailure is not null || args.BytesRecorded <= 0)
                    return;

                try
                {
                    _volume?.Observe(_bytesWritten / _capture.WaveFormat.BlockAlign);
                    _writer.Write(args.Buffer, 0, args.BytesRecorded);
                    _bytesWritten += args.BytesRecorded;
                }
                catch (Exception failure) when (failure is not OutOfMemoryException)
                {
                    _writeFailure = failure;
                }
            }
        }
    }
}
