/*
 * Drives the gateway's VNC server over raw RFB 3.8 bytes. Each test builds a host for a 5x3
 * screenshot connection on a system-chosen port. A hand-written client then negotiates security,
 * initialises and requests updates. Rfb frames every read and write, moving to TLS after VeNCrypt
 * and to AES-EAX messages after RSA-AES, which Eax supplies. Started hosts are listed so that
 * DisposeAsync stops them before HOME is restored and the folder deleted.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Keysight.Gateways.Screenshot;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SkiaSharp;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>The VNC server as the vnc command builds it (CreateHost, a 5x3 screenshot, port 0), driven by a raw RFB client.</summary>
[Collection("Environment")]
public sealed class VncServerTests : IAsyncLifetime
{
    private const string Password = "secret12";
    private static readonly SKColor Colour = new(200, 40, 90);
    private readonly TempFolder temp = new();
    private readonly EnvironmentScope environment = new();
    private readonly List<IHost> hosts = [];

    /// <summary>
    /// Gateways read $HOME/GNUstep, so HOME points into the temporary folder; the Environment
    /// collection keeps this process-wide change from other tests.
    /// </summary>
    public VncServerTests() => this.environment.Set("HOME", Directory.CreateDirectory(this.temp.Path("home")).FullName);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (var host in this.hosts)
        {
            await host.StopAsync(TimeSpan.FromSeconds(5));
            host.Dispose();
        }

        this.environment.Dispose();
        this.temp.Dispose();
    }

    /// <summary>
    /// The port read back from port 0 sends the 3.8 banner; the types offered follow password and certificate;
    /// a wrong password gets SecurityResult 1 and a reason, then the connection closes.
    /// </summary>
    [Theory]
    [InlineData("None", null, true)]
    [InlineData("VncAuth", Password, true)]
    [InlineData("VncAuth", "wrong", false)]
    [InlineData("VeNCrypt", Password, true)]
    [InlineData("VeNCrypt", "wrong", false)]
    [InlineData("RsaAes", Password, true)]
    [InlineData("RsaAes", "wrong", false)]
    public async Task SecurityTypeAdmitsOnlyTheRightPassword(string security, string? clientPassword, bool accepted)
    {
        // Only the certificate types need a pfx; for None the server gets no password.
        var certificate = security is "VeNCrypt" or "RsaAes" ? this.Certificate() : null;
        using var client = await Rfb.Connect(await this.Start(password: security == "None" ? null : Password, certificate: certificate is null ? null : this.temp.Path("gateway.pfx")));

        // With a certificate the expected types are 5, 6, 19 and 129; with a password only, 2;
        // with neither, 1. Order() sorts the offer, so the server's order does not matter.
        byte[] offered = certificate is not null ? [5, 6, 19, 129] : security == "None" ? [1] : [2];
        Assert.Equal(offered, (await client.Offer()).Order());
        await (security switch
        {
            "None" => client.Write(1),
            "VncAuth" => client.VncAuth(clientPassword!),
            "VeNCrypt" => client.VeNCrypt(certificate!.Thumbprint, clientPassword!),
            _ => client.RsaAes(clientPassword!),
        });

        // SecurityResult 0 admits and 1 rejects; after RsaAes this read already goes through the
        // AES-EAX reader.
        Assert.Equal(accepted ? 0 : 1, await client.ReadInt());
        if (accepted)
        {
            Assert.Equal((5, 3, "shot"), await client.Init());
        }
        else
        {
            // A rejection carries a length-prefixed reason, then AtEnd must see the server close
            // within the timeout.
            Assert.NotEmpty(await client.Read(await client.ReadInt()));
            Assert.True(await client.AtEnd());
        }
    }

    /// <summary>
    /// Tight + JPEG quality: a Tight rectangle, control 0x90, a JPEG of the screen; Raw: w*h*4 bytes in the
    /// client's (big-endian) pixel format. A second update checks the framing.
    /// </summary>
    [Theory]
    [InlineData(7, new[] { 7, -23 })]
    [InlineData(0, new[] { 0 })]
    public async Task UpdateUsesTheRequestedEncoding(int expected, int[] encodings)
    {
        using var client = await Rfb.Connect(await this.Start());
        await client.None();
        // SetPixelFormat: 32 bpp, depth 24, big-endian, true colour, maxima 255, shifts 16, 8 and
        // 0, three padding bytes.
        await client.Write(0, 0, 0, 0, 32, 24, 1, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0); // big-endian R<<16 | G<<8 | B
        // SetEncodings: type 2, padding, a big-endian 16-bit count, then each encoding as a
        // big-endian 32-bit signed number.
        await client.Write([2, 0, 0, (byte)encodings.Length, .. encodings.SelectMany(e => BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(e)))]);
        // A second round only lines up if the first update was exactly as long as it was read.
        for (var round = 0; round < 2; round++)
        {
            // Non-incremental FramebufferUpdateRequest for the whole 5x3 screen at (0, 0).
            await client.Write(3, 0, 0, 0, 0, 0, 0, 5, 0, 3);
            // One 5x3 rectangle at (0, 0); the last byte is the low byte of the encoding, 7 or 0
            // here.
            Assert.Equal([0, 0, 0, 1, 0, 0, 0, 0, 0, 5, 0, 3, 0, 0, 0, (byte)expected], await client.Read(16));
            if (expected == 0)
            {
                // Raw is 5*3*4 = 60 bytes; in this big-endian format the first pixel reads 0, R,
                // G, B.
                Assert.Equal([0, Colour.Red, Colour.Green, Colour.Blue], (await client.Read(5 * 3 * 4))[..4]);
                continue;
            }

            // In Tight, control byte 0x90 announces JPEG compression; a compact length follows.
            Assert.Equal(0x90, (await client.Read(1))[0]);
            var length = 0;
            // The compact length is up to three bytes, seven bits each while the top bit is set,
            // with the third using all eight; b starts at 0x80 to enter the loop. For example,
            // 0xAC 0x02 gives 0x2C | 2 << 7 = 300.
            for (int shift = 0, b = 0x80; b >= 0x80 && shift <= 14; shift += 7)
            {
                b = (await client.Read(1))[0];
                length |= (shift == 14 ? b : b & 0x7F) << shift;
            }

            using var jpeg = SKBitmap.Decode(await client.Read(length));
            var pixel = jpeg.GetPixel(0, 0);
            Assert.Equal((5, 3), (jpeg.Width, jpeg.Height));
            // JPEG is lossy, so the pixel only has to be within 24 summed channel steps of the
            // fill colour.
            Assert.True(Math.Abs(pixel.Red - Colour.Red) + Math.Abs(pixel.Green - Colour.Green) + Math.Abs(pixel.Blue - Colour.Blue) < 24, $"JPEG pixel {pixel}");
        }
    }

    /// <summary>SingleVnc stops the application once its first client leaves; Vnc serves the next client.</summary>
    [Theory]
    [InlineData(GatewayConnectionType.SingleVnc)]
    [InlineData(GatewayConnectionType.Vnc)]
    public async Task FirstClientLeaving(GatewayConnectionType type)
    {
        var port = await this.Start(type);
        var stopping = new TaskCompletionSource();
        // Registered before any client connects, so a stop caused by the first client leaving is
        // seen.
        this.hosts[0].Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() => stopping.TrySetResult());
        using (var first = await Rfb.Connect(port))
        {
            await first.None();
        }

        if (type == GatewayConnectionType.SingleVnc)
        {
            // WaitAsync throws a TimeoutException if SingleVnc has not begun stopping within 5 s.
            await stopping.Task.WaitAsync(TimeSpan.FromSeconds(5));
            return;
        }

        // Gives the server time to handle the first departure before the second client connects.
        await Task.Delay(500);
        using var second = await Rfb.Connect(port);
        await second.None();
        Assert.False(stopping.Task.IsCompleted);
    }

    private async Task<int> Start(GatewayConnectionType type = GatewayConnectionType.Vnc, string? password = null, string? certificate = null)
    {
        using (var bitmap = new SKBitmap(5, 3))
        {
            bitmap.Erase(Colour);
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(this.temp.Path("shot.png"), png.ToArray());
        }

        var store = this.temp.Store();
        store.SaveConnection(new ScreenshotOptions { GatewayName = "screenshot", ConnectionName = "shot", ScreenshotPath = this.temp.Path("shot.png") });
        var options = new GatewayOptions
        {
            VncEndpoint = new GatewayEndpoint { Port = 0, GatewayConnectionType = type, Password = password, Certificate = certificate },
            WebDriverEndpoint = new GatewayEndpoint(),
        };
        var host = new GatewayOperations(Program.Gateways, new GatewayEnvironmentVariables(), null).CreateHost("shot", options, false, store).Build();
        // Added before starting, so DisposeAsync stops the host even if the start or the wait
        // fails.
        this.hosts.Add(host);
        await host.StartAsync().WaitAsync(Rfb.Timeout);
        var context = host.Services.GetRequiredService<VncContext>();
        await context.Connected.Task.WaitAsync(Rfb.Timeout);
        Assert.NotEqual(0, context.GatewayPorts.VncPort ?? 0);
        return context.GatewayPorts.VncPort!.Value;
    }

    /// <summary>A self-signed RSA certificate, written with its key to gateway.pfx.</summary>
    private X509Certificate2 Certificate()
    {
        // Valid from a day before to a day after now; the PFX holds the private key, and the
        // returned certificate gives the thumbprint that VeNCrypt checks.
        using var rsa = RSA.Create(2048);
        var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(this.temp.Path("gateway.pfx"), certificate.Export(X509ContentType.Pfx));
        return certificate;
    }
}

/// <summary>RFB 3.8 client, reads bounded by <see cref="Timeout"/>; after RSA-AES, AES-EAX messages (U16 length as associated data, little-endian counter nonce).</summary>
internal sealed class Rfb : IDisposable
{
    /// <summary>
    /// Bounds the connect, each raw read, the TLS handshake and AtEnd, so a silent server fails the
    /// test instead of hanging it.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    private readonly TcpClient tcp = new();
    /// <summary>
    /// Decrypted bytes not yet returned; one AES-EAX message may hold more or less than a Read asks
    /// for.
    /// </summary>
    private readonly List<byte> plain = [];
    /// <summary>
    /// Per-direction message counters used as nonces, incremented once per message.
    /// </summary>
    private UInt128 reads, writes;
    private Stream stream = Stream.Null;
    /// <summary>
    /// Both are null until RsaAes sets the session keys; while null, Read and Write pass bytes
    /// through unchanged.
    /// </summary>
    private Eax? reader, writer;

    public static async Task<Rfb> Connect(int port)
    {
        var client = new Rfb();
        await client.tcp.ConnectAsync(IPAddress.Loopback, port).WaitAsync(Timeout);
        client.stream = client.tcp.GetStream();
        return client;
    }

    public void Dispose() => this.tcp.Dispose();

    /// <summary>Checks the banner, answers 3.8 and returns the security types offered.</summary>
    public async Task<byte[]> Offer()
    {
        Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(await this.Read(12)));
        await this.Write("RFB 003.008\n"u8.ToArray());
        return await this.Read((await this.Read(1))[0]);
    }

    public async Task None()
    {
        // Passes only when type 1 is offered alone.
        Assert.Equal([1], await this.Offer());
        await this.Write(1);
        Assert.Equal(0, await this.ReadInt());
        Assert.Equal((5, 3, "shot"), await this.Init());
    }

    public async Task<(int, int, string)> Init()
    {
        // ClientInit with shared flag 1. ServerInit then gives width, height, a 16-byte pixel
        // format and, at offset 20, the name length, followed by the name.
        await this.Write(1);
        var init = await this.Read(24);
        var name = Encoding.UTF8.GetString(await this.Read(BinaryPrimitives.ReadInt32BigEndian(init.AsSpan(20))));
        return (BinaryPrimitives.ReadUInt16BigEndian(init), BinaryPrimitives.ReadUInt16BigEndian(init.AsSpan(2)), name);
    }

    /// <summary>DES-ECB of the challenge, keyed by the password's bytes with their bits mirrored.</summary>
    public async Task VncAuth(string password)
    {
        await this.Write(2);
        var challenge = await this.Read(16);
        var key = new byte[8];
        var bytes = Encoding.Latin1.GetBytes(password);
        // Uses up to eight password bytes, each with its bit order reversed, and shorter passwords
        // leave zero bytes; for example, 's' (0x73) becomes 0xCE.
        for (var i = 0; i < Math.Min(8, bytes.Length) * 8; i++)
        {
            key[i / 8] |= (byte)(((bytes[i / 8] >> (i % 8)) & 1) << (7 - (i % 8)));
        }

        using var des = DES.Create();
        des.Key = key;
        // The 16-byte challenge is two DES blocks, so ECB without padding returns 16 bytes.
        await this.Write(des.EncryptEcb(challenge, PaddingMode.None));
    }

    /// <summary>VeNCrypt 0.2, X509Plain (262), TLS accepting only the configured certificate, then user name and password.</summary>
    public async Task VeNCrypt(string thumbprint, string password)
    {
        await this.Write(19);
        Assert.Equal([0, 2], await this.Read(2));
        await this.Write(0, 2);
        Assert.Equal(0, (await this.Read(1))[0]); // version accepted
        var subtypes = await this.Read(4 * (await this.Read(1))[0]);
        // X509Plain must be the only subtype offered; 0, 0, 1, 6 below is 262 as a big-endian
        // 32-bit number.
        Assert.Equal([262], subtypes.Chunk(4).Select(b => BinaryPrimitives.ReadInt32BigEndian(b)));
        await this.Write(0, 0, 1, 6);
        Assert.Equal(1, (await this.Read(1))[0]); // subtype accepted
        // A certificate is accepted only when its thumbprint matches the generated one, so no
        // trust store is involved.
        var tls = new SslStream(this.stream, false, (_, certificate, _, _) => (certificate as X509Certificate2)?.Thumbprint == thumbprint);
        using var timeout = new CancellationTokenSource(Timeout);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "localhost" }, timeout.Token);
        this.stream = tls;
        var secret = Encoding.UTF8.GetBytes(password);
        // Plain credentials: the user name length 2 and the password length as big-endian 32-bit
        // numbers (the reversed BitConverter bytes on a little-endian host), then "me" and the
        // password.
        await this.Write([0, 0, 0, 2, .. BitConverter.GetBytes(secret.Length).Reverse(), .. "me"u8.ToArray(), .. secret]);
    }

    /// <summary>RA2_256 (129): RSA keys, randoms, SHA-256 session keys, key hashes, user name and password.</summary>
    public async Task RsaAes(string password)
    {
        await this.Write(129);
        var bits = await this.Read(4);
        // Key size in bits rounded up to bytes; the modulus and exponent take n bytes each. For
        // example, 2048 bits gives n = 256, so 512 more bytes are read.
        var n = (BinaryPrimitives.ReadInt32BigEndian(bits) + 7) / 8;
        byte[] serverKey = [.. bits, .. await this.Read(2 * n)];
        using var server = RSA.Create();
        // Leading zero bytes are dropped from the fixed-width exponent before import.
        server.ImportParameters(new RSAParameters { Modulus = serverKey[4..(4 + n)], Exponent = serverKey[(4 + n)..].SkipWhile(b => b == 0).ToArray() });
        using var client = RSA.Create(2048);
        var parameters = client.ExportParameters(false);
        // The client key uses the same layout: 0, 0, 8, 0 is 2048 bits, then the modulus and the
        // exponent left-padded with zeros to 256 bytes.
        byte[] clientKey = [0, 0, 8, 0, .. parameters.Modulus!, .. new byte[256 - parameters.Exponent!.Length], .. parameters.Exponent];
        await this.Write(clientKey);

        // The server random arrives encrypted under the client key, behind a big-endian 16-bit
        // length.
        var serverRandom = client.Decrypt(await this.Read(BinaryPrimitives.ReadUInt16BigEndian(await this.Read(2))), RSAEncryptionPadding.Pkcs1);
        var clientRandom = RandomNumberGenerator.GetBytes(32);
        var encrypted = server.Encrypt(clientRandom, RSAEncryptionPadding.Pkcs1);
        await this.Write([(byte)(encrypted.Length >> 8), (byte)encrypted.Length, .. encrypted]);
        // The writing key hashes the server random then the client random, and the reading key the
        // reverse. Both are set before the hash exchange, so the hashes already travel encrypted.
        this.writer = new Eax(SHA256.HashData([.. serverRandom, .. clientRandom]));
        this.reader = new Eax(SHA256.HashData([.. clientRandom, .. serverRandom]));

        await this.Write(SHA256.HashData([.. clientKey, .. serverKey]));
        // Each side hashes its own key first, so the server's hash puts serverKey before
        // clientKey.
        Assert.Equal(SHA256.HashData([.. serverKey, .. clientKey]), await this.Read(32));
        Assert.Equal(1, (await this.Read(1))[0]); // subtype 1: user name and password
        var secret = Encoding.UTF8.GetBytes(password);
        await this.Write([4, .. "user"u8, (byte)secret.Length, .. secret]);
    }

    public async Task<int> ReadInt() => BinaryPrimitives.ReadInt32BigEndian(await this.Read(4));

    public async Task<byte[]> Read(int count)
    {
        if (this.reader is null)
        {
            return await this.ReadRaw(count);
        }

        // Each message is a big-endian 16-bit plaintext length, authenticated as the header, then
        // that many ciphertext bytes and a 16-byte tag. Messages are opened until enough plaintext
        // is buffered.
        while (this.plain.Count < count)
        {
            var header = await this.ReadRaw(2);
            // The nonce is the 16 bytes of the read counter as BitConverter lays them out.
            this.plain.AddRange(this.reader.Open(BitConverter.GetBytes(this.reads++), header, await this.ReadRaw(BinaryPrimitives.ReadUInt16BigEndian(header) + 16)));
        }

        var result = this.plain[..count].ToArray();
        this.plain.RemoveRange(0, count);
        return result;
    }

    public async Task Write(params byte[] data)
    {
        if (this.writer is not null)
        {
            // The whole write becomes one message; its length header is sent in clear and also
            // authenticated.
            byte[] header = [(byte)(data.Length >> 8), (byte)data.Length];
            data = [.. header, .. this.writer.Seal(BitConverter.GetBytes(this.writes++), header, data)];
        }

        await this.stream.WriteAsync(data);
    }

    public async Task<bool> AtEnd()
    {
        using var timeout = new CancellationTokenSource(Timeout);
        // True once the peer has closed; data arriving gives false, and silence beyond Timeout
        // throws.
        return await this.stream.ReadAsync(new byte[1], timeout.Token) == 0;
    }

    private async Task<byte[]> ReadRaw(int count)
    {
        var buffer = new byte[count];
        using var timeout = new CancellationTokenSource(Timeout);
        await this.stream.ReadExactlyAsync(buffer, timeout.Token);
        return buffer;
    }
}

/// <summary>AES-EAX, 16-byte tag, from the EAX paper (OMAC = CMAC of a tweak block and the data); checked offline against its test vectors.</summary>
internal sealed class Eax(byte[] key)
{
    /// <summary>
    /// Its key is set only in Omac; Ctr calls Omac before encrypting, so the key is already in
    /// place.
    /// </summary>
    private readonly Aes aes = Aes.Create();

    public byte[] Seal(byte[] nonce, byte[] header, byte[] message)
    {
        var ciphertext = this.Ctr(nonce, message);
        return [.. ciphertext, .. this.Tag(nonce, header, ciphertext)];
    }

    public byte[] Open(byte[] nonce, byte[] header, byte[] body)
    {
        // The last 16 bytes must match the computed tag before the rest is decrypted.
        Assert.Equal(this.Tag(nonce, header, body[..^16]), body[^16..]);
        return this.Ctr(nonce, body[..^16]);
    }

    private byte[] Tag(byte[] nonce, byte[] header, byte[] ciphertext)
    {
        var (n, h, c) = (this.Omac(0, nonce), this.Omac(1, header), this.Omac(2, ciphertext));
        // The EAX tag is the XOR of the OMACs of nonce, header and ciphertext under tweaks 0, 1
        // and 2.
        return [.. Enumerable.Range(0, 16).Select(i => (byte)(n[i] ^ h[i] ^ c[i]))];
    }

    private byte[] Ctr(byte[] nonce, byte[] data)
    {
        // The counter starts at OMAC of the nonce and adds one per 16-byte block, wrapping at
        // 2^128; extra keystream past the data is unused.
        var counter = BinaryPrimitives.ReadUInt128BigEndian(this.Omac(0, nonce));
        var blocks = new byte[(data.Length + 15) / 16 * 16];
        for (var i = 0; i < blocks.Length; i += 16)
        {
            BinaryPrimitives.WriteUInt128BigEndian(blocks.AsSpan(i), counter++);
        }

        blocks = this.aes.EncryptEcb(blocks, PaddingMode.None);
        return [.. data.Select((b, i) => (byte)(b ^ blocks[i]))];
    }

    private byte[] Omac(byte t, byte[] data)
    {
        this.aes.Key = key;
        // The tweak block is fifteen zeros and t, so even empty data gives one full block.
        byte[] m = [.. new byte[15], t, .. data];
        // K1 is the doubled encryption of a zero block. Input that is not a whole number of blocks
        // gets 0x80 and zero padding and uses K2, the doubled K1. The last block of the CBC result
        // is the MAC.
        var k = Double(this.aes.EncryptEcb(new byte[16], PaddingMode.None));
        if (m.Length % 16 != 0)
        {
            (m, k) = ([.. m, 0x80, .. new byte[15 - (m.Length % 16)]], Double(k));
        }

        for (var i = 0; i < 16; i++)
        {
            m[m.Length - 16 + i] ^= k[i];
        }

        return this.aes.EncryptCbc(m, new byte[16], PaddingMode.None)[^16..];
    }

    private static byte[] Double(byte[] block)
    {
        var value = BinaryPrimitives.ReadUInt128BigEndian(block);
        var result = new byte[16];
        // Doubling in GF(2^128): shift left one bit, dropping the top bit, and XOR 0x87 when that
        // bit was set.
        BinaryPrimitives.WriteUInt128BigEndian(result, (value << 1) ^ ((value >> 127) * 0x87));
        return result;
    }
}
