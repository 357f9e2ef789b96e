// Stand-in for the iOS device library's lockdown client: length-prefixed (4-byte big-endian) property lists on
// device port 62078 (QueryType, GetValue, StartService), and the device lookup the commands and gateway share.
// No pairing or session is started; a started service is wrapped in TLS only when the device asks for it.
using System.Buffers.Binary;
using System.Net.Security;
using System.Text;
using Claunia.PropertyList;

namespace AppleDevices
{
    /// <summary>
    /// Reads and writes the length-prefixed property lists lockdown and its services exchange.
    /// </summary>
    public static class PlistMessage
    {
        /// <summary>
        /// Writes one message.
        /// </summary>
        public static async Task WriteAsync(Stream stream, NSObject message, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ArgumentNullException.ThrowIfNull(message);
            var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
            var header = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
            await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads one message; an <c>Error</c> in it is thrown, naming <paramref name="operation"/>.
        /// </summary>
        public static async Task<NSDictionary> ReadAsync(Stream stream, string operation, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            var header = new byte[4];
            await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
            await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
            var reply = (NSDictionary)PropertyListParser.Parse(body);
            if (reply.TryGetValue("Error", out var error))
            {
                var description = reply.TryGetValue("ErrorDescription", out var text) ? $": {text}" : string.Empty;
                throw new InvalidOperationException($"{operation} failed: {error}{description}");
            }

            return reply;
        }

        /// <summary>
        /// Sends a request and reads its answer.
        /// </summary>
        public static async Task<NSDictionary> RequestAsync(Stream stream, NSDictionary request, string operation, CancellationToken cancellationToken)
        {
            await WriteAsync(stream, request, cancellationToken).ConfigureAwait(false);
            return await ReadAsync(stream, operation, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A connection to the lockdown service of a device.
    /// </summary>
    public sealed class LockdownClient(Stream stream) : IDisposable
    {
        /// <summary>
        /// The device port lockdown listens on.
        /// </summary>
        public const int Port = 62078;

        /// <summary>
        /// Returns the type lockdown reports, <c>com.apple.mobile.lockdown</c>.
        /// </summary>
        public async Task<string?> QueryTypeAsync(CancellationToken cancellationToken)
        {
            var reply = await this.RequestAsync("QueryType", null, cancellationToken).ConfigureAwait(false);
            return reply.TryGetValue("Type", out var type) ? type.ToString() : null;
        }

        /// <summary>
        /// Reads a value, or all values of the domain when <paramref name="key"/> is null.
        /// </summary>
        public async Task<NSObject?> GetValueAsync(string? domain, string? key, CancellationToken cancellationToken)
        {
            var request = new NSDictionary();
            if (domain is not null)
            {
                request.Add("Domain", domain);
            }

            if (key is not null)
            {
                request.Add("Key", key);
            }

            var reply = await this.RequestAsync("GetValue", request, cancellationToken).ConfigureAwait(false);
            return reply.TryGetValue("Value", out var value) ? value : null;
        }

        /// <summary>
        /// Starts a service; returns its device port and whether the device asks for TLS on it.
        /// </summary>
        public async Task<(int Port, bool Ssl)> StartServiceAsync(string service, CancellationToken cancellationToken)
        {
            var reply = await this.RequestAsync("StartService", new NSDictionary { { "Service", service } }, cancellationToken).ConfigureAwait(false);
            var ssl = reply.TryGetValue("EnableServiceSSL", out var flag) && flag is NSNumber number && number.ToBool();
            return (((NSNumber)reply["Port"]).ToInt(), ssl);
        }

        /// <inheritdoc/>
        public void Dispose() => stream.Dispose();

        private Task<NSDictionary> RequestAsync(string request, NSDictionary? arguments, CancellationToken cancellationToken)
        {
            var message = arguments ?? new NSDictionary();
            message.Add("Label", "epgw");
            message.Add("Request", request);
            return PlistMessage.RequestAsync(stream, message, $"Lockdown {request}", cancellationToken);
        }
    }

    /// <summary>
    /// Finds devices through the muxer and opens lockdown and its services on them.
    /// </summary>
    public class DeviceConnector(MuxerClient muxer)
    {
        /// <summary>
        /// Gets the muxer the devices are reached through.
        /// </summary>
        public MuxerClient Muxer { get; } = muxer ?? throw new ArgumentNullException(nameof(muxer));

        /// <summary>
        /// Returns the device with <paramref name="udid"/>, or the only device when it is null or empty.
        /// </summary>
        public virtual async Task<MuxerDevice> FindDeviceAsync(string? udid, CancellationToken cancellationToken)
        {
            var devices = await this.Muxer.ListDevicesAsync(cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(udid))
            {
                return devices.FirstOrDefault(d => d.Udid == udid) ?? throw new InvalidOperationException($"No iOS device with UDID {udid} is connected.");
            }

            return devices.Count switch
            {
                0 => throw new InvalidOperationException("No iOS device is connected."),
                1 => devices[0],
                _ => throw new InvalidOperationException($"{devices.Count} iOS devices are connected ({string.Join(", ", devices.Select(d => d.Udid))}); choose one by its UDID (--udid)."),
            };
        }

        /// <summary>
        /// Opens lockdown on a device.
        /// </summary>
        public virtual async Task<LockdownClient> ConnectLockdownAsync(MuxerDevice device, CancellationToken cancellationToken)
        {
            var lockdown = new LockdownClient(await this.Muxer.ConnectAsync(device, LockdownClient.Port, cancellationToken).ConfigureAwait(false));
            var type = await lockdown.QueryTypeAsync(cancellationToken).ConfigureAwait(false);
            if (type != "com.apple.mobile.lockdown")
            {
                lockdown.Dispose();
                throw new InvalidOperationException($"The device {device.Udid} answered lockdown as '{type}'.");
            }

            return lockdown;
        }

        /// <summary>
        /// Starts a service through lockdown and connects to it.
        /// </summary>
        public virtual async Task<Stream> StartServiceAsync(MuxerDevice device, string service, CancellationToken cancellationToken)
        {
            (int Port, bool Ssl) started;
            using (var lockdown = await this.ConnectLockdownAsync(device, cancellationToken).ConfigureAwait(false))
            {
                started = await lockdown.StartServiceAsync(service, cancellationToken).ConfigureAwait(false);
            }

            var stream = await this.Muxer.ConnectAsync(device, started.Port, cancellationToken).ConfigureAwait(false);
            if (!started.Ssl)
            {
                return stream;
            }

            var tls = new SslStream(stream, false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = device.Udid }, cancellationToken).ConfigureAwait(false);
            return tls;
        }
    }
}
