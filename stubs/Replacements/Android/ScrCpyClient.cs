// Stand-in for the scrcpy client of the Kaponata Android library: starts the scrcpy server on a device through adb,
// reads its H.264 video socket and writes input to its control socket, following scrcpy's public protocol description.
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Kaponata.Android.ScrCpy
{
    /// <summary>
    /// A scrcpy client over a reverse adb tunnel: a video socket (device name, codec meta, framed H.264 packets) and a control socket.
    /// </summary>
    public sealed class ScrCpyClient(string? adbPath, string? serial, ScrCpyOptions? options) : IAsyncDisposable
    {
        /// <summary>The scrcpy version whose protocol this client speaks; the server on the device must be the same version.</summary>
        public const string Version = "2.4";

        /// <summary>The motion event actions of Android.</summary>
        public const int ActionDown = 0, ActionUp = 1, ActionMove = 2;

        private readonly string adb = string.IsNullOrEmpty(adbPath) ? "adb" : adbPath;
        private readonly ScrCpyOptions options = options ?? new ScrCpyOptions();
        private string? tunnel;
        private Process? server;
        private TcpClient? video;
        private TcpClient? control;

        /// <summary>Gets the serial of the device in use, once connected.</summary>
        public string? Serial { get; private set; }

        /// <summary>
        /// Picks the device (the serial given, else the only one adb lists), opens the reverse tunnel, starts the server and
        /// accepts its video and control sockets.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            var devices = (await this.RunAdbAsync(["devices"], cancellationToken).ConfigureAwait(false)).Split('\n').Skip(1)
                .Select(l => l.Split('\t', StringSplitOptions.TrimEntries)).Where(f => f is [_, "device"]).Select(f => f[0]).ToList();
            this.Serial = !string.IsNullOrEmpty(serial) ? serial : devices.Count switch
            {
                0 => throw new InvalidOperationException("No Android device is connected: adb lists no device."),
                1 => devices[0],
                _ => throw new InvalidOperationException($"Several Android devices are connected ({string.Join(", ", devices)}); choose one with --serial."),
            };

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var scid = Random.Shared.Next().ToString("x8");
                this.tunnel = $"localabstract:scrcpy_{scid}";
                await this.RunAdbAsync(["-s", this.Serial, "reverse", this.tunnel, $"tcp:{((IPEndPoint)listener.LocalEndpoint).Port}"], cancellationToken).ConfigureAwait(false);
                this.server = this.StartAdb(
                [
                    "-s", this.Serial, "shell", "CLASSPATH=/data/local/tmp/scrcpy-server.jar", "app_process", "/", "com.genymobile.scrcpy.Server", Version,
                    $"scid={scid}", "log_level=info", "tunnel_forward=false", "audio=false", "control=true", "video_codec=h264",
                    $"max_size={this.options.MaxSize}", $"video_bit_rate={this.options.BitRate}", $"max_fps={this.options.MaxFps}",
                    $"stay_awake={this.options.StayAwake.ToString().ToLowerInvariant()}",
                    .. new[] { ("video_encoder", this.options.EncoderName), ("video_codec_options", this.options.VideoCodecOptions), ("display_id", this.options.DisplayId?.ToString()) }
                        .Where(o => !string.IsNullOrEmpty(o.Item2)).Select(o => $"{o.Item1}={o.Item2}"),
                ]);

                // The server connects the video socket, then the control socket; give up when it exits first or after 30 s.
                using var accept = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                accept.CancelAfter(TimeSpan.FromSeconds(30));
                _ = this.server.WaitForExitAsync(accept.Token).ContinueWith(_ => accept.Cancel(), TaskScheduler.Default);
                try
                {
                    this.video = await listener.AcceptTcpClientAsync(accept.Token).ConfigureAwait(false);
                    this.control = await listener.AcceptTcpClientAsync(accept.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new InvalidOperationException($"The scrcpy server on '{this.Serial}' did not connect{(this.server.HasExited ? $"; it exited with code {this.server.ExitCode}" : " within 30 seconds")}.");
                }

                // The device name (64 bytes), then the codec id and the video size.
                var meta = new byte[76];
                await this.video.GetStream().ReadExactlyAsync(meta, cancellationToken).ConfigureAwait(false);
                if (BinaryPrimitives.ReadUInt32BigEndian(meta.AsSpan(64)) != 0x68323634)
                {
                    throw new InvalidDataException("The scrcpy server does not send H.264 video.");
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Reads the next H.264 packet (Annex-B, config or frame); returns null when the server closes the video socket.
        /// </summary>
        public async Task<byte[]?> ReadPacketAsync(CancellationToken cancellationToken)
        {
            var stream = (this.video ?? throw new InvalidOperationException("The client is not connected.")).GetStream();
            var header = new byte[12];
            if (await stream.ReadAtLeastAsync(header, header.Length, false, cancellationToken).ConfigureAwait(false) < header.Length)
            {
                return null;
            }

            // 8 bytes of PTS and flags, then the packet size.
            var data = new byte[BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(8))];
            await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
            return data;
        }

        /// <summary>
        /// Injects a touch event of one finger at (<paramref name="x"/>, <paramref name="y"/>) of a video frame of the given size.
        /// </summary>
        public void InjectTouch(int action, int x, int y, int width, int height)
        {
            var message = new byte[32];
            message[0] = 2;
            message[1] = (byte)action;
            BinaryPrimitives.WriteInt64BigEndian(message.AsSpan(2), -2); // the generic finger
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(10), x);
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(14), y);
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(18), (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(20), (ushort)height);
            BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(22), action == ActionUp ? (ushort)0 : ushort.MaxValue);
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(24), 1);
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(28), action == ActionUp ? 0 : 1);
            this.SendControl(message);
        }

        /// <summary>
        /// Injects a key event: <paramref name="action"/> 0 is down and 1 up; <paramref name="keycode"/> and <paramref name="metaState"/> are Android's.
        /// </summary>
        public void InjectKeycode(int action, int keycode, int metaState)
        {
            var message = new byte[14];
            message[1] = (byte)action;
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(2), keycode);
            BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(10), metaState);
            this.SendControl(message);
        }

        /// <inheritdoc/>
        public async ValueTask DisposeAsync()
        {
            this.video?.Dispose();
            this.control?.Dispose();
            try
            {
                this.server?.Kill(true);
                if (this.tunnel is not null)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await this.RunAdbAsync(["-s", this.Serial!, "reverse", "--remove", this.tunnel], timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
            {
            }

            this.server?.Dispose();
        }

        private void SendControl(byte[] message)
        {
            var stream = (this.control ?? throw new InvalidOperationException("The client is not connected.")).GetStream();
            lock (stream)
            {
                stream.Write(message);
            }
        }

        private Process StartAdb(string[] arguments)
        {
            var startInfo = new ProcessStartInfo(this.adb, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
            try
            {
                return Process.Start(startInfo)!;
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException($"Could not start adb ('{this.adb}'): {ex.Message}", ex);
            }
        }

        private async Task<string> RunAdbAsync(string[] arguments, CancellationToken cancellationToken)
        {
            using var process = this.StartAdb(arguments);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return process.ExitCode == 0 ? output : throw new InvalidOperationException($"adb {string.Join(' ', arguments)} failed: {(await error.ConfigureAwait(false)).Trim()}");
        }
    }
}
