// Stand-in for the FFmpeg-based H.264 decoder of the Kaponata multimedia library: hands an Annex-B stream to
// Debian's ffmpeg (one process per stream) and reads the decoded frames back as BGRA bitmaps.
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using Keysight.Vnc.RemoteViewing;

namespace Kaponata.Multimedia.FFmpeg
{
    /// <summary>
    /// Decodes the H.264 Annex-B stream written to <see cref="Input"/> with an ffmpeg process; <see cref="Frame"/> is the latest frame.
    /// </summary>
    public sealed class H264Decoder : IDisposable
    {
        private readonly Process process;
        private readonly TaskCompletionSource firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TimeSpan frameInterval;
        private string? lastError;

        /// <summary>
        /// Initializes a new instance of the <see cref="H264Decoder"/> class and starts ffmpeg.
        /// </summary>
        /// <param name="options">With <see cref="H264DecoderOptions.DetectColorSpace"/>, the colour space the stream signals is used; without it, BT.601.</param>
        /// <param name="frameInterval">The least time between two frames, to play a stream that has no clock; zero for none.</param>
        public H264Decoder(H264DecoderOptions? options, TimeSpan frameInterval = default)
        {
            this.frameInterval = frameInterval;
            // A tiny probe size lets the first frame out as soon as its data arrives; one thread avoids frame-threading delay.
            var startInfo = new ProcessStartInfo(
                "ffmpeg",
                ["-loglevel", "error", "-probesize", "32", "-f", "h264", "-i", "pipe:0", "-threads", "1", "-vf", $"scale=in_color_matrix={(options?.DetectColorSpace == true ? "auto" : "bt601")}",
                 "-fps_mode", "passthrough", "-pix_fmt", "bgra", "-f", "image2pipe", "-c:v", "bmp", "pipe:1"])
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            try
            {
                this.process = Process.Start(startInfo)!;
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException($"Could not start ffmpeg to decode H.264 video; install ffmpeg. {ex.Message}", ex);
            }

            this.process.ErrorDataReceived += (_, e) => this.lastError = string.IsNullOrWhiteSpace(e.Data) ? this.lastError : e.Data;
            this.process.BeginErrorReadLine();
            _ = Task.Run(this.ReadFrames);
        }

        /// <summary>Gets the stream to which the H.264 Annex-B data is written; dispose it to end the stream.</summary>
        public Stream Input => this.process.StandardInput.BaseStream;

        /// <summary>Gets the latest decoded frame, if any.</summary>
        public VncFramebuffer? Frame { get; private set; }

        /// <summary>Gets a task that completes with the first frame, or fails when the stream ends before it.</summary>
        public Task FirstFrame => this.firstFrame.Task;

        /// <inheritdoc/>
        public void Dispose()
        {
            try
            {
                this.process.Kill(true);
            }
            catch (InvalidOperationException)
            {
            }

            this.process.Dispose();
        }

        private async Task ReadFrames()
        {
            try
            {
                var output = this.process.StandardOutput.BaseStream;
                var header = new byte[26];

                // Each frame is a BMP file: a 14-byte file header (size, pixel offset), then the info header (width, height).
                while (await output.ReadAtLeastAsync(header, header.Length, false).ConfigureAwait(false) == header.Length)
                {
                    int size = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(2)), offset = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(10));
                    int width = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(18)), height = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(22));
                    var rest = new byte[size - header.Length];
                    await output.ReadExactlyAsync(rest).ConfigureAwait(false);

                    // Rows are stored bottom-up unless the height is negative.
                    int stride = width * 4, rows = Math.Abs(height);
                    var pixels = new byte[stride * rows];
                    for (int y = 0; y < rows; y++)
                    {
                        rest.AsSpan(offset - header.Length + (y * stride), stride).CopyTo(pixels.AsSpan((height > 0 ? rows - 1 - y : y) * stride));
                    }

                    this.Frame = new VncFramebuffer(width, rows, pixels);
                    this.firstFrame.TrySetResult();
                    await Task.Delay(this.frameInterval).ConfigureAwait(false);
                }

                await this.process.WaitForExitAsync().ConfigureAwait(false);
                if (this.process.ExitCode != 0 && !this.firstFrame.Task.IsCompleted)
                {
                    throw new InvalidDataException($"ffmpeg could not decode the H.264 stream: {this.lastError ?? $"exit code {this.process.ExitCode}"}");
                }

                this.firstFrame.TrySetException(new InvalidDataException("The H.264 stream ended before its first frame."));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException)
            {
                this.firstFrame.TrySetException(ex);
            }
        }
    }
}
