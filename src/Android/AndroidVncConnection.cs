/*
 * Mirrors an Android device's screen as a VNC framebuffer and turns VNC pointer and key events
 * into scrcpy touches and key codes. Connect opens the client, starts ReadPackets to feed H.264
 * packets to the decoder and returns once a first frame is decoded. Disconnect cancels the shared
 * stop token, closes the client, awaits the pump and only then disposes the decoder.
 */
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
        private ScrCpyClient? client;
        private H264Decoder? decoder;
        private Task? pump;
        /// <summary>
        /// True while the left button is held, so HandlePointer can tell a new touch from a drag
        /// and sends exactly one release.
        /// </summary>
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
            try
            {
                await this.client.ConnectAsync(cancellationToken).ConfigureAwait(false);
                this.logger.LogInformation("Streaming the screen of {Serial}", this.client.Serial);

                this.decoder = new H264Decoder(new H264DecoderOptions { DetectColorSpace = this.options.DetectColorSpace || this.options.H264DecoderOptions?.DetectColorSpace == true });
                // The pump starts before the wait below, since a first frame only appears once
                // packets reach the decoder; the trace file is created only when VideoTraceFile is
                // non-empty, and File.Create truncates an existing file.
                this.pump = this.ReadPackets(this.client, this.decoder, string.IsNullOrEmpty(this.options.VideoTraceFile) ? null : File.Create(this.options.VideoTraceFile));
                // Waits at most 30 seconds; the timeout throws TimeoutException, which the handler
                // below turns into a message naming the device serial.
                await this.decoder.FirstFrame.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The server, its tunnel and the decoder stop here: the host does not disconnect a failed start.
                await this.Disconnect(CancellationToken.None).ConfigureAwait(false);
                throw ex is TimeoutException ? new TimeoutException($"No video frame came from '{this.client.Serial}' within 30 seconds.") : ex;
            }
        }

        /// <inheritdoc/>
        public override async Task Disconnect(CancellationToken cancellationToken)
        {
            // Cancelling first makes a pending packet read or decoder write in ReadPackets end, so
            // the wait on the pump below can finish.
            this.stop.Cancel();
            if (this.client is not null)
            {
                await this.client.DisposeAsync().ConfigureAwait(false);
            }

            // The pump is awaited before the decoder is disposed because its finally block still
            // disposes the decoder's input stream and the trace file.
            await (this.pump ?? Task.CompletedTask).ConfigureAwait(false);
            this.decoder?.Dispose();
        }

        /// <inheritdoc/>
        public override VncFramebuffer Capture() => this.decoder?.Frame ?? throw new InvalidOperationException("The Android connection is not connected.");

        /// <inheritdoc/>
        public override void HandlePointer(int x, int y, int buttonMask)
        {
            var frame = this.decoder?.Frame;
            var down = (buttonMask & 1) != 0;
            // Pointer moves with no button held are dropped, as is any event before the first
            // frame, whose size the touch coordinates need.
            if (frame is null || (!down && !this.pressed))
            {
                return;
            }

            // Example: masks 1, 1, 0 give ActionDown, ActionMove, ActionUp; a further 0 is then
            // dropped by the check above.
            var action = down ? (this.pressed ? ScrCpyClient.ActionMove : ScrCpyClient.ActionDown) : ScrCpyClient.ActionUp;
            this.pressed = down;
            // Coordinates are clamped into the frame, so on a 1080-wide frame x = -5 becomes 0 and
            // x = 2000 becomes 1079; the frame size goes along with them.
            this.Send(client => client.InjectTouch(action, Math.Clamp(x, 0, frame.Width - 1), Math.Clamp(y, 0, frame.Height - 1), frame.Width, frame.Height));
        }

        /// <inheritdoc/>
        public override void HandleKey(bool down, uint keySym)
        {
            var (keycode, meta) = AndroidKeys.FromKeySym(keySym);
            if (keycode != 0)
            {
                // The action is 0 for a press and 1 for a release, Android's key-event action
                // codes.
                this.Send(client => client.InjectKeycode(down ? 0 : 1, keycode, meta));
            }
        }

        /// <summary>
        /// Input errors of a lost or not yet connected device are only logged, so the VNC client
        /// sending input never sees the exception.
        /// </summary>
        private void Send(Action<ScrCpyClient> send)
        {
            try
            {
                send(this.client ?? throw new InvalidOperationException("The Android connection is not connected."));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
            {
                this.logger.LogWarning("Could not send input to the device: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Hands the device's H.264 packets to the decoder and to the trace file, until the device or <see cref="Disconnect"/> ends the stream.
        /// </summary>
        private async Task ReadPackets(ScrCpyClient client, H264Decoder decoder, Stream? trace)
        {
            try
            {
                while (await client.ReadPacketAsync(this.stop.Token).ConfigureAwait(false) is { } packet)
                {
                    await decoder.Input.WriteAsync(packet, this.stop.Token).ConfigureAwait(false);
                    await decoder.Input.FlushAsync(this.stop.Token).ConfigureAwait(false);
                    trace?.Write(packet);
                }

                this.logger.LogWarning("The device closed its video stream.");
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
                // After Disconnect these errors are expected, so only an end the connection did
                // not ask for is logged.
                if (!this.stop.IsCancellationRequested)
                {
                    this.logger.LogWarning("The video of the device ended: {Message}", ex.Message);
                }
            }
            finally
            {
                trace?.Dispose();
                decoder.Input.Dispose();
            }
        }
    }
}
