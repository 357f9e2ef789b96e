using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Kaponata.Android.ScrCpy;
using Kaponata.Multimedia.FFmpeg;
using Keysight.Vnc.RemoteViewing;
using Microsoft.Extensions.Logging;

namespace Keysight.Gateways.Android
{
    /// <summary>
    /// Serves the screen of an Android device through scrcpy, and sends pointer and key input to it.
    /// </summary>
    public class AndroidVncConnection : VncConnection
    {
        private readonly AndroidOptions options;
        private readonly ILogger<AndroidVncConnection> logger;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly TaskCompletionSource firstFrame = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private ScrCpyClient? client;
        private VncFramebuffer? framebuffer;
        private Task? pump;
        private bool pressed;

        /// <summary>
        /// Initializes a new instance of the <see cref="AndroidVncConnection"/> class.
        /// </summary>
        public AndroidVncConnection(AndroidOptions options, ILogger<AndroidVncConnection> logger)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc/>
        public override string Name => this.options.ConnectionDisplayName ?? this.options.ConnectionName ?? "android";

        /// <inheritdoc/>
        public override async Task Connect(CancellationToken cancellationToken)
        {
            this.client = new ScrCpyClient(this.options.AdbPath, this.options.Serial, this.options.ScrCpyOptions);
            await this.client.ConnectAsync(cancellationToken).ConfigureAwait(false);
            this.logger.LogInformation("Streaming {Width}x{Height} from {Device} ({Serial})", this.client.Width, this.client.Height, this.client.DeviceName, this.client.Serial);

            var decoderOptions = this.options.H264DecoderOptions ?? new H264DecoderOptions { DetectColorSpace = this.options.DetectColorSpace };
            var decoder = new H264Decoder(decoderOptions);
            var trace = string.IsNullOrEmpty(this.options.VideoTraceFile) ? null : File.Create(this.options.VideoTraceFile);
            this.pump = Task.WhenAll(this.ReadPackets(decoder, trace), this.ReadFrames(decoder)).ContinueWith(
                t =>
                {
                    decoder.Dispose();
                    var error = t.Exception?.InnerException ?? new EndOfStreamException("The device closed the video stream.");
                    if (!this.firstFrame.TrySetException(error) && !this.stop.IsCancellationRequested)
                    {
                        this.logger.LogWarning("The video of the device ended: {Message}", error.Message);
                    }
                },
                TaskScheduler.Default);
            await this.firstFrame.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override async Task Disconnect(CancellationToken cancellationToken)
        {
            this.stop.Cancel();
            if (this.client is not null)
            {
                await this.client.DisposeAsync().ConfigureAwait(false);
            }

            if (this.pump is not null)
            {
                await this.pump.ConfigureAwait(false);
            }
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.framebuffer ?? throw new InvalidOperationException("The Android connection is not connected.");

        /// <inheritdoc/>
        public override void HandlePointer(int x, int y, int buttonMask)
        {
            var frame = this.framebuffer;
            var down = (buttonMask & 1) != 0;
            if (frame is null || this.client is null || (!down && !this.pressed))
            {
                return;
            }

            var action = down ? (this.pressed ? ScrCpyClient.ActionMove : ScrCpyClient.ActionDown) : ScrCpyClient.ActionUp;
            this.pressed = down;
            this.Send(() => this.client.InjectTouch(action, Math.Clamp(x, 0, frame.Width - 1), Math.Clamp(y, 0, frame.Height - 1), frame.Width, frame.Height));
        }

        /// <inheritdoc/>
        public override void HandleKey(bool down, uint keySym)
        {
            var (keycode, meta) = AndroidKeys.FromKeySym(keySym);
            if (keycode != 0 && this.client is not null)
            {
                this.Send(() => this.client.InjectKeycode(down ? 0 : 1, keycode, meta));
            }
        }

        private void Send(Action send)
        {
            try
            {
                send();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
            {
                this.logger.LogWarning("Could not send input to the device: {Message}", ex.Message);
            }
        }

        private async Task ReadFrames(H264Decoder decoder)
        {
            await foreach (var frame in decoder.ReadFramesAsync(CancellationToken.None).ConfigureAwait(false))
            {
                this.framebuffer = frame;
                this.firstFrame.TrySetResult();
            }
        }

        private async Task ReadPackets(H264Decoder decoder, Stream? trace)
        {
            try
            {
                while (await this.client!.ReadPacketAsync(this.stop.Token).ConfigureAwait(false) is { } packet)
                {
                    await decoder.Input.WriteAsync(packet.Data, this.stop.Token).ConfigureAwait(false);
                    await decoder.Input.FlushAsync(this.stop.Token).ConfigureAwait(false);
                    trace?.Write(packet.Data);
                }
            }
            catch (Exception ex) when (this.stop.IsCancellationRequested && ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
            }
            finally
            {
                trace?.Dispose();
                decoder.Input.Dispose();
            }
        }
    }
}
