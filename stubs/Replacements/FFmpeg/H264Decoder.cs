// Stand-in for the FFmpeg-based H.264 decoder of the Kaponata multimedia library: hands an Annex-B stream to
// Debian's ffmpeg (one process per stream) and reads the decoded frames back as BGRA bitmaps.
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Keysight.Vnc.RemoteViewing;

namespace Kaponata.Multimedia.FFmpeg
{
    /// <summary>
    /// Decodes an H.264 Annex-B stream with an ffmpeg process: write the stream to <see cref="Input"/>, read frames with <see cref="ReadFramesAsync"/>.
    /// </summary>
    public sealed class H264Decoder : IDisposable
    {
        private readonly Process process;
        private string? lastError;

        /// <summary>
        /// Initializes a new instance of the <see cref="H264Decoder"/> class and starts ffmpeg.
        /// </summary>
        /// <param name="options">With <see cref="H264DecoderOptions.DetectColorSpace"/>, the colour space the stream signals is used; without it, BT.601.</param>
        /// <param name="ffmpegPath">The ffmpeg executable.</param>
        public H264Decoder(H264DecoderOptions? options, string ffmpegPath = "ffmpeg")
        {
            var matrix = options?.DetectColorSpace == true ? "auto" : "bt601";
            var startInfo = new ProcessStartInfo(ffmpegPath)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };

            // A tiny probe size lets the first frame out as soon as its data arrives; one thread avoids frame-threading delay.
            foreach (var argument in new[]
            {
                "-hide_banner", "-loglevel", "error", "-probesize", "32", "-f", "h264", "-i", "pipe:0", "-threads", "1",
                "-vf", $"scale=in_color_matrix={matrix}", "-fps_mode", "passthrough", "-pix_fmt", "bgra", "-f", "image2pipe", "-c:v", "bmp", "pipe:1",
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            try
            {
                this.process = Process.Start(startInfo)!;
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException($"Could not start '{ffmpegPath}' to decode H.264 video; install ffmpeg. {ex.Message}", ex);
            }

            this.process.ErrorDataReceived += (_, e) => this.lastError = string.IsNullOrWhiteSpace(e.Data) ? this.lastError : e.Data;
            this.process.BeginErrorReadLine();
        }

        /// <summary>
        /// Gets the stream to which the H.264 Annex-B data is written; dispose it to end the stream.
        /// </summary>
        public Stream Input => this.process.StandardInput.BaseStream;

        /// <summary>
        /// Reads the decoded frames until the stream ends; throws when ffmpeg fails.
        /// </summary>
        public async IAsyncEnumerable<VncFramebuffer> ReadFramesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var output = this.process.StandardOutput.BaseStream;
            var header = new byte[26];
            while (true)
            {
                // Each frame is a BMP file: 14-byte file header (size, pixel offset), then the info header (width, height).
                if (await output.ReadAtLeastAsync(header, header.Length, false, cancellationToken).ConfigureAwait(false) < header.Length)
                {
                    await this.process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                    if (this.process.ExitCode != 0)
                    {
                        throw new InvalidDataException($"ffmpeg could not decode the H.264 stream: {this.lastError ?? $"exit code {this.process.ExitCode}"}");
                    }

                    yield break;
                }

                int size = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(2)), offset = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(10));
                int width = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(18)), height = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(22));
                var rest = new byte[size - header.Length];
                await output.ReadExactlyAsync(rest, cancellationToken).ConfigureAwait(false);

                // Rows are stored bottom-up unless the height is negative.
                int stride = width * 4, rows = Math.Abs(height);
                var pixels = new byte[stride * rows];
                for (int y = 0; y < rows; y++)
                {
                    rest.AsSpan(offset - header.Length + (y * stride), stride).CopyTo(pixels.AsSpan((height > 0 ? rows - 1 - y : y) * stride));
                }

                yield return new VncFramebuffer(width, rows, pixels);
            }
        }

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
    }
}
