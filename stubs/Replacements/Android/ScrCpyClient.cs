// Stand-in for the scrcpy client of the Kaponata Android library: starts the scrcpy server on a device through adb,
// reads its H.264 video socket and writes input to its control socket, following scrcpy's public protocol description.
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Kaponata.Android.ScrCpy
{
    /// <summary>
    /// A scrcpy client over a reverse adb tunnel: one video socket (device name, codec meta, framed H.264 packets) and one control socket.
    /// </summary>
    public sealed class ScrCpyClient : IAsyncDisposable
    {
        /// <summary>
        /// The scrcpy version whose protocol this client speaks; the server on the device must be the same version.
        /// </summary>
        public const string Version = "2.4";

        /// <summary>The motion event actions of Android.</summary>
        public const int ActionDown = 0, ActionUp = 1, ActionMove = 2;

        private const uint H264CodecId = 0x68323634;
        private const long GenericFingerPointerId = -2;
        private const string ServerPath = "/data/local/tmp/scrcpy-server.jar";

        private readonly string adbPath;
        private readonly string? serial;
        private readonly ScrCpyOptions options;
        private readonly object controlLock = new();
        private readonly byte[] header = new byte[12];
        private string? tunnel;
        private Process? server;
        private TcpClient? video;
        private TcpClient? control;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScrCpyClient"/> class.
        /// </summary>
        /// <param name="adbPath">The adb executable, or null for <c>adb</c> on the PATH.</param>
        /// <param name="serial">The device serial, or null (or empty) for the only device adb lists.</param>
        /// <param name="options">The options passed to the scrcpy server.</param>
        public ScrCpyClient(string? adbPath, string? serial, ScrCpyOptions? options)
        {
            this.adbPath = string.IsNullOrEmpty(adbPath) ? "adb" : adbPath;
            this.serial = string.IsNullOrEmpty(serial) ? null : serial;
            this.options = options ?? new ScrCpyOptions();
        }

        /// <summary>Gets the serial of the device in use, once connected.</summary>
        public string? Serial { get; private set; }

        /// <summary>Gets the device name the server sent.</summary>
        public string? DeviceName { get; private set; }

        /// <summary>Gets the width of the video.</summary>
        public int Width { get; private set; }

        /// <summary>Gets the height of the video.</summary>
        public int Height { get; private set; }

        /// <summary>
        /// Picks the device, opens the reverse tunnel, starts the server and accepts its video and control sockets.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            var devices = (await this.RunAdbAsync(["devices"], cancellationToken).ConfigureAwait(false))
                .Split('\n').Skip(1).Select(l => l.Split('\t', StringSplitOptions.TrimEntries)).Where(f => f.Length == 2 && f[1] == "device").Select(f => f[0]).ToList();
            this.Serial = this.serial is not null
                ? (devices.Contains(this.serial) ? this.serial : throw new InvalidOperationException($"The Android device '{this.serial}' is not connected (adb lists: {string.Join(", ", devices)})."))
                : devices.Count switch
                {
                    0 => throw new InvalidOperationException("No Android device is connected: adb lists no device."),
                    1 => devices[0],
                    _ => throw new InvalidOperationException($"Several Android devices are connected ({string.Join(", ", devices)}); choose one with --serial."),
                };

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var scid = (Random.Shared.Next() & 0x7FFFFFFF).ToString("x8", CultureInfo.InvariantCulture);
                this.tunnel = $"localabstract:scrcpy_{scid}";
                await this.RunAdbAsync(["-s", this.Serial, "reverse", this.tunnel, $"tcp:{((IPEndPoint)listener.LocalEndpoint).Port}"], cancellationToken).ConfigureAwait(false);

                List<string> arguments =
                [
                    "-s", this.Serial, "shell", $"CLASSPATH={ServerPath}", "app_process", "/", "com.genymobile.scrcpy.Server", Version,
                    $"scid={scid}", "log_level=info", "tunnel_forward=false", "audio=false", "control=true", "video_codec=h264",
                    $"max_size={this.options.MaxSize}", $"video_bit_rate={this.options.BitRate}", $"max_fps={this.options.MaxFps}",
                    $"stay_awake={(this.options.StayAwake ? "true" : "false")}",
                ];
                foreach (var (key, value) in new[] { ("video_encoder", this.options.EncoderName), ("video_codec_options", this.options.VideoCodecOptions), ("display_id", this.options.DisplayId?.ToString(CultureInfo.InvariantCulture)) })
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        arguments.Add($"{key}={value}");
                    }
                }

                this.server = this.StartAdb(arguments);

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

                var stream = this.video.GetStream();
                var meta = new byte[64 + 12];
                await stream.ReadExactlyAsync(meta, cancellationToken).ConfigureAwait(false);
                this.DeviceName = Encoding.UTF8.GetString(meta, 0, 64).TrimEnd('\0');
                if (BinaryPrimitives.ReadUInt32BigEndian(meta.AsSpan(64)) != H264CodecId)
                {
                    throw new InvalidDataException("The scrcpy server does not send H.264 video.");
                }

                this.Width = BinaryPrimitives.ReadInt32BigEndian(meta.AsSpan(68));
                this.Height = BinaryPrimitives.ReadInt32BigEndian(meta.AsSpan(72));
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// Reads the next H.264 packet (Annex-B); returns null when the server closes the video socket.
        /// </summary>
        public async Task<(byte[] Data, bool Config, bool KeyFrame)?> ReadPacketAsync(CancellationToken cancellationToken)
        {
            var stream = (this.video ?? throw new InvalidOperationException("The client is not connected.")).GetStream();
            if (await stream.ReadAtLeastAsync(this.header, this.header.Length, false, cancellationToken).ConfigureAwait(false) < this.header.Length)
            {
                return null;
            }

            var pts = BinaryPrimitives.ReadUInt64BigEndian(this.header);
            var data = new byte[BinaryPrimitives.ReadInt32BigEndian(this.header.AsSpan(8))];
            await stream.ReadExactlyAsync(data, cancellationToken).ConfigureAwait(false);
            return (data, (pts & (1UL << 63)) != 0, (pts & (1UL << 62)) != 0);
        }

        /// <summary>
        /// Injects a touch event (one finger) at (<paramref name="x"/>, <paramref name="y"/>) of a video frame of the given size.
        /// </summary>
        public void InjectTouch(int action, int x, int y, int width, int height)
        {
            var message = new byte[32];
            message[0] = 2;
            message[1] = (byte)action;
            BinaryPrimitives.WriteInt64BigEndian(message.AsSpan(2), GenericFingerPointerId);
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
            if (this.server is not null)
            {
                try
                {
                    this.server.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }

                this.server.Dispose();
            }

            if (this.tunnel is not null && this.Serial is not null)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await this.RunAdbAsync(["-s", this.Serial, "reverse", "--remove", this.tunnel], timeout.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
                {
                }
            }
        }

        private void SendControl(byte[] message)
        {
            lock (this.controlLock)
            {
                (this.control ?? throw new InvalidOperationException("The client is not connected.")).GetStream().Write(message);
            }
        }

        private Process StartAdb(IEnumerable<string> arguments)
        {
            var startInfo = new ProcessStartInfo(this.adbPath) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            try
            {
                return Process.Start(startInfo)!;
            }
            catch (Win32Exception ex)
            {
                throw new InvalidOperationException($"Could not start adb ('{this.adbPath}'): {ex.Message}", ex);
            }
        }

        private async Task<string> RunAdbAsync(IEnumerable<string> arguments, CancellationToken cancellationToken)
        {
            using var process = this.StartAdb(arguments);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return process.ExitCode == 0 ? output : throw new InvalidOperationException($"adb {string.Join(' ', arguments)} failed: {(await error.ConfigureAwait(false)).Trim()}");
        }
    }
}
