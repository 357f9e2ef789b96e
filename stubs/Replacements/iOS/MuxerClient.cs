// Stand-in for the iOS device library's usbmuxd client: lists the devices the muxer sees and connects to a
// port of one of them (16-byte little-endian header and an XML property list, version 1, message type 8).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Claunia.PropertyList;

namespace AppleDevices
{
    /// <summary>
    /// A device attached to the muxer.
    /// </summary>
    public sealed record MuxerDevice(int DeviceId, string Udid);

    /// <summary>
    /// Talks to usbmuxd on <c>/var/run/usbmuxd</c>, or on the address in <c>USBMUXD_SOCKET_ADDRESS</c>.
    /// </summary>
    public class MuxerClient
    {
        /// <summary>
        /// The socket usbmuxd listens on when <c>USBMUXD_SOCKET_ADDRESS</c> is not set.
        /// </summary>
        public const string DefaultAddress = "/var/run/usbmuxd";

        private int tag;

        /// <summary>
        /// Initializes a new instance of the <see cref="MuxerClient"/> class for the address in
        /// <c>USBMUXD_SOCKET_ADDRESS</c>, else <see cref="DefaultAddress"/>.
        /// </summary>
        public MuxerClient()
            : this(Environment.GetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS"))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MuxerClient"/> class for a socket path, <c>UNIX:path</c>
        /// or <c>host:port</c>; null or empty means <see cref="DefaultAddress"/>.
        /// </summary>
        public MuxerClient(string? address)
        {
            this.Address = string.IsNullOrEmpty(address) ? DefaultAddress : address;
        }

        /// <summary>
        /// Gets the address of the muxer.
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// Reads a muxer address: <c>UNIX:path</c> or a path is a unix socket, <c>host:port</c> a TCP endpoint.
        /// </summary>
        public static EndPoint ParseAddress(string address)
        {
            ArgumentNullException.ThrowIfNull(address);
            if (address.StartsWith("UNIX:", StringComparison.Ordinal))
            {
                return new UnixDomainSocketEndPoint(address[5..]);
            }

            var colon = address.LastIndexOf(':');
            return !address.StartsWith('/') && colon > 0 && int.TryParse(address[(colon + 1)..], out var port)
                ? new DnsEndPoint(address[..colon], port)
                : new UnixDomainSocketEndPoint(address);
        }

        /// <summary>
        /// Lists the attached devices.
        /// </summary>
        public virtual async Task<IList<MuxerDevice>> ListDevicesAsync(CancellationToken cancellationToken)
        {
            using var stream = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
            var reply = await this.RequestAsync(stream, new NSDictionary { { "MessageType", "ListDevices" } }, cancellationToken).ConfigureAwait(false);
            return ((NSArray)reply["DeviceList"]).OfType<NSDictionary>()
                .Select(d => (NSDictionary)d["Properties"])
                .Select(p => new MuxerDevice(((NSNumber)p["DeviceID"]).ToInt(), ((NSString)p["SerialNumber"]).Content))
                .ToList();
        }

        /// <summary>
        /// Opens a connection to a TCP port of a device.
        /// </summary>
        public virtual async Task<Stream> ConnectAsync(MuxerDevice device, int port, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(device);
            var stream = await this.OpenAsync(cancellationToken).ConfigureAwait(false);
            var request = new NSDictionary
            {
                { "MessageType", "Connect" },
                { "DeviceID", device.DeviceId },
                { "PortNumber", (int)BinaryPrimitives.ReverseEndianness((ushort)port) },
            };
            var result = ((NSNumber)(await this.RequestAsync(stream, request, cancellationToken).ConfigureAwait(false))["Number"]).ToInt();
            if (result != 0)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
                throw new IOException($"The device {device.Udid} refused a connection to its port {port} (muxer result {result}).");
            }

            return stream;
        }

        /// <summary>
        /// Relays each connection accepted on <paramref name="listener"/> to a port of a device until the listener stops.
        /// </summary>
        public async Task ForwardAsync(TcpListener listener, MuxerDevice device, int port, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(listener);
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    return;
                }

                _ = Task.Run(
                    async () =>
                    {
                        using (client)
                        {
                            try
                            {
                                using var local = client.GetStream();
                                using var remote = await this.ConnectAsync(device, port, cancellationToken).ConfigureAwait(false);
                                await Task.WhenAny(local.CopyToAsync(remote, cancellationToken), remote.CopyToAsync(local, cancellationToken)).ConfigureAwait(false);
                            }
                            catch (Exception ex) when (ex is IOException or OperationCanceledException)
                            {
                            }
                        }
                    },
                    CancellationToken.None);
            }
        }

        private async Task<Stream> OpenAsync(CancellationToken cancellationToken)
        {
            var endpoint = ParseAddress(this.Address);
            var socket = endpoint is UnixDomainSocketEndPoint
                ? new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
                : new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                socket.Dispose();
                throw new IOException($"Cannot reach the device muxer at {this.Address} ({ex.Message}); start usbmuxd or point USBMUXD_SOCKET_ADDRESS at it.", ex);
            }

            return new NetworkStream(socket, true);
        }

        private async Task<NSDictionary> RequestAsync(Stream stream, NSDictionary message, CancellationToken cancellationToken)
        {
            message.Add("ClientVersionString", "epgw");
            message.Add("ProgName", "epgw");
            var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
            var header = new byte[16];
            BinaryPrimitives.WriteInt32LittleEndian(header, header.Length + body.Length);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), 8);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), Interlocked.Increment(ref this.tag));
            await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);

            await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            var reply = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - header.Length];
            await stream.ReadExactlyAsync(reply, cancellationToken).ConfigureAwait(false);
            return (NSDictionary)PropertyListParser.Parse(reply);
        }
    }
}
