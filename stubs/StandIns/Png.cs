// Part of the stand-in hosts (runscript and Sauce Labs): a minimal PNG encoder for their screens.
using System.IO.Compression;
using System.Text;

/// <summary>
/// A minimal PNG encoder: 8-bit RGB, no filtering, one zlib-compressed IDAT chunk.
/// </summary>
internal static class Png
{
    /// <summary>
    /// Encodes width*height packed RGB bytes as an 8-bit truecolour PNG. Each row is written
    /// unfiltered, all rows are zlib-compressed into one IDAT chunk, and every chunk ends with a
    /// CRC over its type and data.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (int k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }

        return c;
    }).ToArray();

    public static byte[] Encode(int width, int height, byte[] rgb)
    {
        var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (int y = 0; y < height; y++)
            {
                zlib.WriteByte(0); // filter type None
                zlib.Write(rgb, y * width * 3, width * 3);
            }
        }

        var header = new byte[13];
        WriteUInt32(header, 0, (uint)width);
        WriteUInt32(header, 4, (uint)height);
        (header[8], header[9]) = (8, 2); // bit depth 8, colour type RGB; compression, filter and interlace 0

        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream stream, string type, byte[] data)
    {
        var chunk = new byte[data.Length + 12];
        WriteUInt32(chunk, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
        data.CopyTo(chunk, 8);
        WriteUInt32(chunk, data.Length + 8, Crc32(chunk.AsSpan(4, data.Length + 4)));
        stream.Write(chunk);
    }

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc ^ 0xFFFFFFFFu;
    }

    private static void WriteUInt32(byte[] buffer, int offset, uint value) =>
        (buffer[offset], buffer[offset + 1], buffer[offset + 2], buffer[offset + 3]) = ((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
}
