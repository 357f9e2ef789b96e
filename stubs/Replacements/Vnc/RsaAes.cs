// Stand-in for the Keysight VNC library: the RSA-AES security types (RA2, RA2ne, RA2_256) written from the public protocol description.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Keysight.Vnc.Security
{
    /// <summary>
    /// The RSA-AES security types: RA2_256 (129), RA2 (5) and RA2ne (6). The server's RSA key and a
    /// client key exchange session keys for AES-EAX; the client then sends a user name (ignored) and a password.
    /// </summary>
    public class RsaAesSecurityProvider : RfbSecurityProvider
    {
        private readonly RsaAesSecurityOptions options;

        /// <summary>
        /// Initializes a new instance of the <see cref="RsaAesSecurityProvider"/> class.
        /// </summary>
        public RsaAesSecurityProvider(RsaAesSecurityOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            ArgumentNullException.ThrowIfNull(options.Key, nameof(options.Key));
        }

        /// <inheritdoc/>
        public override byte SecurityType => 129;

        /// <inheritdoc/>
        public override IReadOnlyList<byte> SecurityTypes => [129, 5, 6];

        /// <inheritdoc/>
        public override async Task<RfbSecurityResult> AuthenticateAsync(byte securityType, Stream stream, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            var wide = securityType >= 129;
            var keySize = wide ? 32 : 16;
            Func<byte[], byte[]> hash = wide ? SHA256.HashData : SHA1.HashData;

            // Public keys: U32 bit length, then modulus and exponent, each padded to the key's byte length.
            var key = this.options.Key.ExportParameters(false);
            var bits = this.options.Key.KeySize;
            var serverKey = new byte[4 + (2 * ((bits + 7) / 8))];
            BinaryPrimitives.WriteUInt32BigEndian(serverKey, (uint)bits);
            key.Modulus.CopyTo(serverKey.AsSpan(4 + ((bits + 7) / 8) - key.Modulus.Length));
            key.Exponent.CopyTo(serverKey.AsSpan(serverKey.Length - key.Exponent.Length));
            await stream.WriteAsync(serverKey, cancellationToken).ConfigureAwait(false);

            var clientBits = await stream.ReadU32Async(cancellationToken).ConfigureAwait(false);
            if (clientBits < 1024 || clientBits > 8192)
            {
                return new RfbSecurityResult(false, stream, "Unsupported client key length");
            }

            var clientKey = new byte[4 + (2 * (int)((clientBits + 7) / 8))];
            BinaryPrimitives.WriteUInt32BigEndian(clientKey, clientBits);
            await stream.ReadExactlyAsync(clientKey.AsMemory(4), cancellationToken).ConfigureAwait(false);
            using var clientRsa = RSA.Create();
            var half = (clientKey.Length - 4) / 2;
            clientRsa.ImportParameters(new RSAParameters { Modulus = TrimZeros(clientKey.AsSpan(4, half)), Exponent = TrimZeros(clientKey.AsSpan(4 + half)) });

            // Randoms: each side's encrypted with the other's public key (PKCS #1 v1.5), U16 length first.
            var serverRandom = RandomNumberGenerator.GetBytes(keySize);
            var encrypted = clientRsa.Encrypt(serverRandom, RSAEncryptionPadding.Pkcs1);
            var message = new byte[2 + encrypted.Length];
            BinaryPrimitives.WriteUInt16BigEndian(message, (ushort)encrypted.Length);
            encrypted.CopyTo(message, 2);
            await stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
            var length = await stream.ReadU16Async(cancellationToken).ConfigureAwait(false);
            var clientRandom = this.options.Key.Decrypt(await stream.ReadBytesAsync(length, cancellationToken).ConfigureAwait(false), RSAEncryptionPadding.Pkcs1);
            if (clientRandom.Length != keySize)
            {
                return new RfbSecurityResult(false, stream, "Bad client random");
            }

            var secure = new RsaAesStream(
                stream,
                readKey: hash([.. serverRandom, .. clientRandom])[..keySize],
                writeKey: hash([.. clientRandom, .. serverRandom])[..keySize]);

            // Both sides prove they saw the same keys.
            await secure.WriteAsync(hash([.. serverKey, .. clientKey]), cancellationToken).ConfigureAwait(false);
            var clientHash = await secure.ReadBytesAsync(wide ? 32 : 20, cancellationToken).ConfigureAwait(false);
            if (!CryptographicOperations.FixedTimeEquals(clientHash, hash([.. clientKey, .. serverKey])))
            {
                return new RfbSecurityResult(false, stream, "Key hash mismatch");
            }

            // Subtype 1: user name and password, each a U8 length and bytes.
            await secure.WriteAsync(new byte[] { 1 }, cancellationToken).ConfigureAwait(false);
            await secure.ReadBytesAsync(await secure.ReadU8Async(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            var password = await secure.ReadBytesAsync(await secure.ReadU8Async(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
            var ok = string.IsNullOrEmpty(this.options.Password)
                || CryptographicOperations.FixedTimeEquals(password, Encoding.UTF8.GetBytes(this.options.Password));
            return new RfbSecurityResult(ok, securityType == 6 ? stream : secure, ok ? null : "Authentication failed");
        }

        private static byte[] TrimZeros(ReadOnlySpan<byte> value)
        {
            var start = value.IndexOfAnyExcept((byte)0);
            return start < 0 ? [0] : value[start..].ToArray();
        }
    }

    /// <summary>
    /// The RSA-AES channel: each message is a U16 length (the associated data), the AES-EAX ciphertext and a
    /// 16-byte tag; each direction has its own key and a little-endian message counter as nonce.
    /// </summary>
    internal sealed class RsaAesStream : Stream
    {
        private const int MaxMessage = 8192;
        private readonly Stream inner;
        private readonly AesEax reader;
        private readonly AesEax writer;
        private readonly byte[] readNonce = new byte[16];
        private readonly byte[] writeNonce = new byte[16];
        private byte[] plain = [];
        private int position;

        public RsaAesStream(Stream inner, byte[] readKey, byte[] writeKey)
        {
            this.inner = inner;
            this.reader = new AesEax(readKey);
            this.writer = new AesEax(writeKey);
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            while (this.position == this.plain.Length)
            {
                var header = await this.inner.ReadBytesAsync(2, cancellationToken).ConfigureAwait(false);
                var body = await this.inner.ReadBytesAsync(BinaryPrimitives.ReadUInt16BigEndian(header) + 16, cancellationToken).ConfigureAwait(false);
                this.plain = this.reader.Decrypt(this.readNonce, header, body) ?? throw new CryptographicException("RSA-AES message authentication failed.");
                this.position = 0;
                Increment(this.readNonce);
            }

            var count = Math.Min(buffer.Length, this.plain.Length - this.position);
            this.plain.AsMemory(this.position, count).CopyTo(buffer);
            this.position += count;
            return count;
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            for (var offset = 0; offset < buffer.Length; offset += MaxMessage)
            {
                var chunk = buffer.Slice(offset, Math.Min(MaxMessage, buffer.Length - offset));
                var header = new byte[2];
                BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)chunk.Length);
                await this.inner.WriteAsync(header, cancellationToken).ConfigureAwait(false);
                await this.inner.WriteAsync(this.writer.Encrypt(this.writeNonce, header, chunk.Span), cancellationToken).ConfigureAwait(false);
                Increment(this.writeNonce);
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => this.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => this.WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) => this.ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override void Write(byte[] buffer, int offset, int count) => this.WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override void Flush() => this.inner.Flush();

        public override Task FlushAsync(CancellationToken cancellationToken) => this.inner.FlushAsync(cancellationToken);

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.inner.Dispose();
                this.reader.Dispose();
                this.writer.Dispose();
            }

            base.Dispose(disposing);
        }

        private static void Increment(byte[] nonce)
        {
            for (var i = 0; i < nonce.Length && ++nonce[i] == 0; i++)
            {
            }
        }
    }

    /// <summary>
    /// AES in EAX mode (OMAC/CMAC authentication, CTR encryption) with a 16-byte tag.
    /// </summary>
    internal sealed class AesEax : IDisposable
    {
        private readonly Aes aes = Aes.Create();
        private readonly byte[] k1;
        private readonly byte[] k2;

        public AesEax(byte[] key)
        {
            this.aes.Key = key;
            this.k1 = Double(this.aes.EncryptEcb(new byte[16], PaddingMode.None));
            this.k2 = Double(this.k1);
        }

        public byte[] Encrypt(byte[] nonce, byte[] header, ReadOnlySpan<byte> plaintext)
        {
            var n = this.Omac(0, nonce);
            var result = new byte[plaintext.Length + 16];
            this.Ctr(n, plaintext, result);
            var tag = this.Omac(1, header);
            Xor(tag, n);
            Xor(tag, this.Omac(2, result.AsSpan(0, plaintext.Length)));
            tag.CopyTo(result, plaintext.Length);
            return result;
        }

        public byte[]? Decrypt(byte[] nonce, byte[] header, byte[] body)
        {
            var ciphertext = body.AsSpan(0, body.Length - 16);
            var n = this.Omac(0, nonce);
            var tag = this.Omac(1, header);
            Xor(tag, n);
            Xor(tag, this.Omac(2, ciphertext));
            if (!CryptographicOperations.FixedTimeEquals(tag, body.AsSpan(body.Length - 16)))
            {
                return null;
            }

            var plaintext = new byte[ciphertext.Length];
            this.Ctr(n, ciphertext, plaintext);
            return plaintext;
        }

        public void Dispose() => this.aes.Dispose();

        private byte[] Omac(byte t, ReadOnlySpan<byte> data)
        {
            var length = 16 + data.Length;
            var buffer = new byte[(length + 15) / 16 * 16];
            buffer[15] = t;
            data.CopyTo(buffer.AsSpan(16));
            if (length % 16 != 0)
            {
                buffer[length] = 0x80;
            }

            Xor(buffer.AsSpan(buffer.Length - 16), length % 16 == 0 ? this.k1 : this.k2);
            return this.aes.EncryptCbc(buffer, new byte[16], PaddingMode.None)[^16..];
        }

        private void Ctr(byte[] counter, ReadOnlySpan<byte> input, Span<byte> output)
        {
            var blocks = new byte[(input.Length + 15) / 16 * 16];
            var block = (byte[])counter.Clone();
            for (var offset = 0; offset < blocks.Length; offset += 16)
            {
                block.CopyTo(blocks, offset);
                for (var i = 15; i >= 0 && ++block[i] == 0; i--)
                {
                }
            }

            var stream = this.aes.EncryptEcb(blocks, PaddingMode.None);
            for (var i = 0; i < input.Length; i++)
            {
                output[i] = (byte)(input[i] ^ stream[i]);
            }
        }

        private static byte[] Double(byte[] block)
        {
            var result = new byte[16];
            for (var i = 0; i < 16; i++)
            {
                result[i] = (byte)((block[i] << 1) | (i < 15 ? block[i + 1] >> 7 : 0));
            }

            if ((block[0] & 0x80) != 0)
            {
                result[15] ^= 0x87;
            }

            return result;
        }

        private static void Xor(Span<byte> target, ReadOnlySpan<byte> value)
        {
            for (var i = 0; i < target.Length; i++)
            {
                target[i] ^= value[i];
            }
        }
    }
}
