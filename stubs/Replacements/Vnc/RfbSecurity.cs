// Stand-in for the Keysight VNC library: RFB security types (None, VNC authentication, VeNCrypt) written from RFC 6143 and the VeNCrypt description.
using System.Buffers.Binary;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;

namespace Keysight.Vnc.Security
{
    /// <summary>
    /// A security type a VNC server offers in the RFB handshake.
    /// </summary>
    public abstract class RfbSecurityProvider
    {
        /// <summary>
        /// Gets the RFB security type number this provider offers.
        /// </summary>
        public abstract byte SecurityType { get; }

        /// <summary>
        /// Gets every security type number this provider offers, most preferred first.
        /// </summary>
        public virtual IReadOnlyList<byte> SecurityTypes => [this.SecurityType];

        /// <summary>
        /// Runs the handshake of <paramref name="securityType"/> after the client chose it. The server then
        /// sends SecurityResult, and the rest of the session, over the returned stream.
        /// </summary>
        public abstract Task<RfbSecurityResult> AuthenticateAsync(byte securityType, Stream stream, CancellationToken cancellationToken);
    }

    /// <summary>
    /// The outcome of a security handshake: whether it succeeded and the stream the session continues on.
    /// </summary>
    public record RfbSecurityResult(bool Succeeded, Stream Stream, string? FailureReason = null);

    /// <summary>
    /// The VNC authentication security type (2): a DES challenge keyed by the password.
    /// </summary>
    public class VncAuthenticationProvider : RfbSecurityProvider
    {
        private readonly VncAuthenticationOptions options;

        /// <summary>
        /// Initializes a new instance of the <see cref="VncAuthenticationProvider"/> class.
        /// </summary>
        public VncAuthenticationProvider(VncAuthenticationOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <inheritdoc/>
        public override byte SecurityType => 2;

        /// <inheritdoc/>
        public override async Task<RfbSecurityResult> AuthenticateAsync(byte securityType, Stream stream, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            var challenge = RandomNumberGenerator.GetBytes(16);
            await stream.WriteAsync(challenge, cancellationToken).ConfigureAwait(false);
            var response = await stream.ReadBytesAsync(16, cancellationToken).ConfigureAwait(false);
            try
            {
                var ok = CryptographicOperations.FixedTimeEquals(Encrypt(this.options.Password ?? string.Empty, challenge), response);
                return new RfbSecurityResult(ok, stream, ok ? null : "Authentication failed");
            }
            catch (CryptographicException)
            {
                // An empty password, or one like "xxxxpppp", makes a DES weak key that .NET refuses.
                return new RfbSecurityResult(false, stream, "The server password cannot be used for VNC authentication");
            }
        }

        /// <summary>
        /// Encrypts a challenge as VNC authentication does: DES-ECB keyed by the first eight password bytes, each bit-reversed.
        /// </summary>
        internal static byte[] Encrypt(string password, byte[] challenge)
        {
            var key = new byte[8];
            Encoding.Latin1.GetBytes(password.Length > 8 ? password[..8] : password).CopyTo(key, 0);
            for (var i = 0; i < key.Length; i++)
            {
                var b = key[i];
                b = (byte)(((b & 0xF0) >> 4) | ((b & 0x0F) << 4));
                b = (byte)(((b & 0xCC) >> 2) | ((b & 0x33) << 2));
                key[i] = (byte)(((b & 0xAA) >> 1) | ((b & 0x55) << 1));
            }

            using var des = DES.Create();
            des.SetKey(key);
            return des.EncryptEcb(challenge, PaddingMode.None);
        }
    }

    /// <summary>
    /// The VeNCrypt security type (19), version 0.2, offering the X509None subtype: TLS with the configured certificate.
    /// </summary>
    public class VeNCryptSecurityProvider : RfbSecurityProvider
    {
        private const uint X509None = 260;
        private const uint X509Plain = 262;
        private readonly VeNCryptSecurityOptions options;
        private readonly string? password;

        /// <summary>
        /// Initializes a new instance of the <see cref="VeNCryptSecurityProvider"/> class. With a
        /// non-empty password in <paramref name="passwordOptions"/>, clients must send it (X509Plain).
        /// </summary>
        public VeNCryptSecurityProvider(VeNCryptSecurityOptions options, RsaAesSecurityOptions? passwordOptions = null)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.password = string.IsNullOrEmpty(passwordOptions?.Password) ? null : passwordOptions.Password;
        }

        /// <inheritdoc/>
        public override byte SecurityType => 19;

        /// <inheritdoc/>
        public override async Task<RfbSecurityResult> AuthenticateAsync(byte securityType, Stream stream, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            await stream.WriteAsync(new byte[] { 0, 2 }, cancellationToken).ConfigureAwait(false);
            var version = await stream.ReadBytesAsync(2, cancellationToken).ConfigureAwait(false);
            if (version[0] != 0 || version[1] != 2)
            {
                await stream.WriteAsync(new byte[] { 255 }, cancellationToken).ConfigureAwait(false);
                return new RfbSecurityResult(false, stream, "Unsupported VeNCrypt version");
            }

            var subtype = this.password is null ? X509None : X509Plain;
            var offer = new byte[6] { 0, 1, 0, 0, 0, 0 };
            BinaryPrimitives.WriteUInt32BigEndian(offer.AsSpan(2), subtype);
            await stream.WriteAsync(offer, cancellationToken).ConfigureAwait(false);
            if (await stream.ReadU32Async(cancellationToken).ConfigureAwait(false) != subtype)
            {
                await stream.WriteAsync(new byte[] { 0 }, cancellationToken).ConfigureAwait(false);
                return new RfbSecurityResult(false, stream, "Unsupported VeNCrypt subtype");
            }

            await stream.WriteAsync(new byte[] { 1 }, cancellationToken).ConfigureAwait(false);
            var tls = new SslStream(stream, leaveInnerStreamOpen: false);
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = this.options.Certificate }, cancellationToken).ConfigureAwait(false);

            if (this.password is null)
            {
                return new RfbSecurityResult(true, tls);
            }

            // X509Plain: the user name and password follow over TLS; any user name is accepted.
            var userLength = await tls.ReadU32Async(cancellationToken).ConfigureAwait(false);
            var passwordLength = await tls.ReadU32Async(cancellationToken).ConfigureAwait(false);
            await tls.ReadBytesAsync((int)Math.Min(userLength, 4096), cancellationToken).ConfigureAwait(false);
            var sent = Encoding.UTF8.GetString(await tls.ReadBytesAsync((int)Math.Min(passwordLength, 4096), cancellationToken).ConfigureAwait(false));
            return sent == this.password ? new RfbSecurityResult(true, tls) : new RfbSecurityResult(false, tls, "Authentication failed");
        }
    }

    /// <summary>
    /// Big-endian reads and writes of RFB values.
    /// </summary>
    internal static class RfbIo
    {
        /// <summary>
        /// Reads exactly <paramref name="count"/> bytes.
        /// </summary>
        public static async Task<byte[]> ReadBytesAsync(this Stream stream, int count, CancellationToken cancellationToken)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
            return buffer;
        }

        /// <summary>
        /// Reads a U8.
        /// </summary>
        public static async Task<byte> ReadU8Async(this Stream stream, CancellationToken cancellationToken)
            => (await stream.ReadBytesAsync(1, cancellationToken).ConfigureAwait(false))[0];

        /// <summary>
        /// Reads a big-endian U16.
        /// </summary>
        public static async Task<ushort> ReadU16Async(this Stream stream, CancellationToken cancellationToken)
            => BinaryPrimitives.ReadUInt16BigEndian(await stream.ReadBytesAsync(2, cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// Reads a big-endian U32.
        /// </summary>
        public static async Task<uint> ReadU32Async(this Stream stream, CancellationToken cancellationToken)
            => BinaryPrimitives.ReadUInt32BigEndian(await stream.ReadBytesAsync(4, cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// Writes a big-endian U32.
        /// </summary>
        public static Task WriteU32Async(this Stream stream, uint value, CancellationToken cancellationToken)
        {
            var buffer = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
            return stream.WriteAsync(buffer, cancellationToken).AsTask();
        }

        /// <summary>
        /// Writes a U32 length followed by the UTF-8 bytes of <paramref name="value"/>.
        /// </summary>
        public static async Task WriteStringAsync(this Stream stream, string value, CancellationToken cancellationToken)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            await stream.WriteU32Async((uint)bytes.Length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        }
    }
}
