// Stand-in for the test tool's runscript: the minimal RFB (VNC) client it uses (RFC 6143).
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace StandIns;

/// <summary>
/// A minimal RFB 3.3/3.7/3.8 client: handshake (None or VNC authentication), then one full Raw framebuffer update.
/// </summary>
public sealed class RfbClient : IDisposable
{
    private readonly TcpClient tcp = new();
    private NetworkStream stream = null!;

    /// <summary>The server's 16-byte PIXEL_FORMAT from ServerInit.</summary>
    private byte[] format = [];

    /// <summary>Gets the protocol version line the server sent.</summary>
    public string ServerVersion { get; private set; } = string.Empty;

    /// <summary>Gets the desktop name from ServerInit.</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>Gets the framebuffer width in pixels.</summary>
    public int Width { get; private set; }

    /// <summary>Gets the framebuffer height in pixels.</summary>
    public int Height { get; private set; }

    /// <summary>Gets the server's bits per pixel.</summary>
    public int BitsPerPixel => this.format[0];

    /// <summary>Gets the received screen as RGB triplets, or null when the server uses a colour map.</summary>
    public byte[]? Rgb { get; private set; }

    /// <summary>
    /// Connects, performs the handshake and reads one complete framebuffer update.
    /// </summary>
    public static RfbClient Connect(string host, int port, string? password, TimeSpan timeout)
    {
        var client = new RfbClient();
        try
        {
            client.Handshake(host, port, password, timeout);
            client.ReadFramebuffer();
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <inheritdoc/>
    public void Dispose() => this.tcp.Dispose();

    private void Handshake(string host, int port, string? password, TimeSpan timeout)
    {
        using (var cts = new CancellationTokenSource(timeout))
        {
            try
            {
                this.tcp.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException($"Timed out connecting to {host}:{port}");
            }
        }

        this.tcp.ReceiveTimeout = this.tcp.SendTimeout = (int)timeout.TotalMilliseconds;
        this.stream = this.tcp.GetStream();

        // ProtocolVersion: answer 3.8, or the server's lower version.
        this.ServerVersion = Encoding.ASCII.GetString(this.ReadBytes(12)).TrimEnd('\n');
        if (!this.ServerVersion.StartsWith("RFB ") ||
            !int.TryParse(this.ServerVersion.AsSpan(4, 3), out var major) ||
            !int.TryParse(this.ServerVersion.AsSpan(8, 3), out var minor))
        {
            throw new InvalidDataException($"Not an RFB server (got '{this.ServerVersion}')");
        }

        minor = major > 3 || minor >= 8 ? 8 : minor == 7 ? 7 : 3;
        this.stream.Write(Encoding.ASCII.GetBytes($"RFB 003.00{minor}\n"));

        // Security: 3.3 servers dictate the type, 3.7+ offer a list; None (1) is preferred over VNC authentication (2).
        int type = minor == 3 ? (int)this.ReadU32() : 0;
        if (minor != 3)
        {
            var types = this.ReadBytes(this.ReadBytes(1)[0]);
            type = types.Length == 0 ? 0 : types.Contains((byte)1) ? 1 : types.Contains((byte)2) ? 2
                : throw new IOException($"No supported security type (server offers {string.Join(", ", types)})");
            if (type != 0)
            {
                this.stream.WriteByte((byte)type);
            }
        }

        if (type == 2)
        {
            var challenge = this.ReadBytes(16);
            this.stream.Write(VncAuthResponse(password ?? throw new IOException("The server requires VNC authentication; pass -password"), challenge));
        }
        else if (type != 1)
        {
            throw new IOException(type == 0 ? "Server refused the connection: " + this.ReadString() : $"Unsupported security type {type}");
        }

        // SecurityResult is always sent in 3.8, and after VNC authentication in 3.3/3.7.
        if ((type == 2 || minor == 8) && this.ReadU32() != 0)
        {
            throw new IOException("VNC security handshake failed" + (minor == 8 ? ": " + this.ReadString() : string.Empty));
        }

        // ClientInit (shared) and ServerInit.
        this.stream.WriteByte(1);
        var init = this.ReadBytes(24);
        (this.Width, this.Height, this.format) = (U16(init, 0), U16(init, 2), init[4..20]);
        this.Name = Encoding.UTF8.GetString(this.ReadBytes((int)BinaryPrimitives.ReadUInt32BigEndian(init.AsSpan(20))));
    }

    private void ReadFramebuffer()
    {
        // SetEncodings [Raw], then a non-incremental FramebufferUpdateRequest for the whole screen.
        this.stream.Write([2, 0, 0, 1, 0, 0, 0, 0]);
        this.stream.Write([3, 0, 0, 0, 0, 0, (byte)(this.Width >> 8), (byte)this.Width, (byte)(this.Height >> 8), (byte)this.Height]);

        // Skip colour map (1), bell (2) and cut text (3) messages until the FramebufferUpdate (0) arrives.
        for (byte type; (type = this.ReadBytes(1)[0]) != 0;)
        {
            switch (type)
            {
                case 1: this.ReadBytes(6 * U16(this.ReadBytes(5), 3)); break;
                case 2: break;
                case 3: this.ReadBytes((int)BinaryPrimitives.ReadUInt32BigEndian(this.ReadBytes(7).AsSpan(3))); break;
                default: throw new InvalidDataException($"Unexpected server message type {type}");
            }
        }

        int count = U16(this.ReadBytes(3), 1), bpp = this.BitsPerPixel / 8;
        int[] max = [U16(this.format, 4), U16(this.format, 6), U16(this.format, 8)];
        this.Rgb = this.format[3] != 0 ? new byte[this.Width * this.Height * 3] : null;
        for (int r = 0; r < count; r++)
        {
            var rect = this.ReadBytes(12);
            int x = U16(rect, 0), y = U16(rect, 2), w = U16(rect, 4), h = U16(rect, 6);
            int encoding = BinaryPrimitives.ReadInt32BigEndian(rect.AsSpan(8));
            var data = encoding == 0 ? this.ReadBytes(w * h * bpp)
                : throw new InvalidDataException($"Unexpected rectangle encoding {encoding} (only Raw was requested)");
            for (int i = 0; this.Rgb != null && i < w * h; i++)
            {
                int px = x + (i % w), py = y + (i / w);
                uint v = 0;
                for (int k = 0; k < bpp; k++)
                {
                    v |= (uint)data[(i * bpp) + k] << (8 * (this.format[2] != 0 ? bpp - 1 - k : k));
                }

                for (int c = 0; c < 3 && px < this.Width && py < this.Height; c++)
                {
                    this.Rgb[((py * this.Width + px) * 3) + c] = (byte)(max[c] == 0 ? 0 : ((v >> this.format[10 + c]) & max[c]) * 255 / max[c]);
                }
            }
        }
    }

    /// <summary>
    /// Saves the received screen as an RGB PNG; returns false if there is nothing to save.
    /// </summary>
    public bool SavePng(string path)
    {
        if (this.Rgb is null || this.Width == 0 || this.Height == 0)
        {
            return false;
        }

        File.WriteAllBytes(path, Png.Encode(this.Width, this.Height, this.Rgb));
        return true;
    }

    /// <summary>
    /// DES-encrypts the challenge with the password (at most 8 bytes, each bit-reversed) as the key.
    /// </summary>
    private static byte[] VncAuthResponse(string password, byte[] challenge)
    {
        var key = new byte[8];
        var bytes = Encoding.Latin1.GetBytes(password);
        for (int i = 0; i < Math.Min(8, bytes.Length) * 8; i++)
        {
            key[i / 8] |= (byte)(((bytes[i / 8] >> (i % 8)) & 1) << (7 - (i % 8)));
        }

        using var des = DES.Create();
        des.Key = key;
        return des.EncryptEcb(challenge, PaddingMode.None);
    }

    private static int U16(byte[] buffer, int offset) => BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset));

    private byte[] ReadBytes(int count)
    {
        var buffer = new byte[count];
        this.stream.ReadExactly(buffer);
        return buffer;
    }

    private uint ReadU32() => BinaryPrimitives.ReadUInt32BigEndian(this.ReadBytes(4));

    private string ReadString() => Encoding.UTF8.GetString(this.ReadBytes((int)this.ReadU32()));
}
