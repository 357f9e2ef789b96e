using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Vnc.RemoteViewing;
using SkiaSharp;

namespace Keysight.Gateways.Screenshot
{
    /// <summary>
    /// Serves the image of a screenshot connection.
    /// </summary>
    public class ScreenshotVncConnection : VncConnection
    {
        private readonly ScreenshotOptions options;
        private VncFramebuffer? framebuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScreenshotVncConnection"/> class.
        /// </summary>
        public ScreenshotVncConnection(ScreenshotOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <inheritdoc/>
        public override string Name => this.options.ConnectionDisplayName ?? this.options.ConnectionName ?? "screenshot";

        /// <summary>
        /// Reads the image into a framebuffer.
        /// </summary>
        public static VncFramebuffer Decode(Stream stream)
        {
            using var decoded = SKBitmap.Decode(stream) ?? throw new InvalidDataException("The image is not a PNG or JPEG file.");
            using var bitmap = decoded.Copy(SKColorType.Bgra8888);
            return new VncFramebuffer(bitmap.Width, bitmap.Height, bitmap.Bytes);
        }

        /// <inheritdoc/>
        public override Task Connect(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(this.options.ScreenshotPath) || !File.Exists(this.options.ScreenshotPath))
            {
                throw new FileNotFoundException($"The image '{this.options.ScreenshotPath}' could not be found.", this.options.ScreenshotPath);
            }

            using var stream = File.OpenRead(this.options.ScreenshotPath);
            this.framebuffer = Decode(stream);
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.framebuffer ?? throw new InvalidOperationException("The screenshot connection is not connected.");
    }
}
