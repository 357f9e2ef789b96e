// Stand-in for the Keysight VNC library: one RFB client session (handshake, client messages, framebuffer updates) written from RFC 6143.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using Keysight.Vnc.Encodings;
using Keysight.Vnc.Security;
using Kaponata.TurboJpeg;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace Keysight.Vnc.RemoteViewing
{
    /// <summary>
    /// One client connection of a <see cref="ManagedVncServer"/>.
    /// </summary>
    internal sealed class VncSession
    {
        private const int PollMilliseconds = 100;
        private static readonly int[] JpegQualities = [15, 25, 35, 45, 55, 65, 75, 85, 92, 98];
        private readonly IVncFramebufferSource source;
        private readonly RfbSecurityProvider[] securityProviders;
        private readonly JpegParameters jpegParameters;
        private readonly ILogger logger;
        private readonly Channel<bool> updateRequests = Channel.CreateUnbounded<bool>();
        private volatile PixelFormat pixelFormat = PixelFormat.Server;
        private volatile ClientEncodings encodings = new(false, -1, false);

        public VncSession(IVncFramebufferSource source, RfbSecurityProvider[] securityProviders, JpegParameters jpegParameters, ILogger logger)
        {
            this.source = source;
            this.securityProviders = securityProviders;
            this.jpegParameters = jpegParameters;
            this.logger = logger;
        }

        /// <summary>
        /// Runs the handshake, then serves the client until it disconnects or <paramref name="cancellationToken"/> fires.
        /// </summary>
        public async Task RunAsync(Stream stream, CancellationToken cancellationToken)
        {
            stream = await this.HandshakeAsync(stream, cancellationToken).ConfigureAwait(false);
            if (stream is null)
            {
                return;
            }

            await using var streamScope = stream.ConfigureAwait(false);
            using var session = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            await stream.ReadU8Async(session.Token).ConfigureAwait(false); // ClientInit shared flag: sessions are always shared.
            var frame = this.source.Capture();
            var init = new MemoryStream();
            var name = Encoding.UTF8.GetBytes(this.source.Name ?? string.Empty);
            init.Write(U16((ushort)frame.Width));
            init.Write(U16((ushort)frame.Height));
            init.Write(PixelFormat.Server.ToBytes());
            init.Write(U32((uint)name.Length));
            init.Write(name);
            await stream.WriteAsync(init.ToArray(), session.Token).ConfigureAwait(false);

            var sender = this.SendUpdatesAsync(stream, frame.Width, frame.Height, session.Token);
            var receiver = this.ReceiveAsync(stream, session.Token);
            var first = await Task.WhenAny(sender, receiver).ConfigureAwait(false);
            session.Cancel();
            this.updateRequests.Writer.TryComplete();
            _ = (first == sender ? receiver : sender).ContinueWith(static t => t.Exception, TaskScheduler.Default);
            await first.ConfigureAwait(false);
        }

        private async Task<Stream?> HandshakeAsync(Stream stream, CancellationToken cancellationToken)
        {
            await stream.WriteAsync("RFB 003.008\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
            var reply = Encoding.ASCII.GetString(await stream.ReadBytesAsync(12, cancellationToken).ConfigureAwait(false));
            if (!reply.StartsWith("RFB 003.", StringComparison.Ordinal) || !int.TryParse(reply.AsSpan(8, 3), out var minor))
            {
                throw new InvalidDataException($"Unsupported RFB protocol version '{reply.TrimEnd()}'.");
            }

            minor = minor >= 8 ? 8 : minor == 7 ? 7 : 3;
            var offered = this.securityProviders.SelectMany(p => p.SecurityTypes.Select(t => (Type: t, Provider: (RfbSecurityProvider?)p))).ToList();
            if (offered.Count == 0)
            {
                offered.Add((1, null));
            }

            (byte Type, RfbSecurityProvider? Provider) chosen;
            if (minor == 3)
            {
                chosen = offered.FirstOrDefault(o => o.Type is 1 or 2);
                await stream.WriteU32Async(chosen.Type, cancellationToken).ConfigureAwait(false);
                if (chosen.Type == 0)
                {
                    await stream.WriteStringAsync("No security type supported by RFB 3.3 is enabled", cancellationToken).ConfigureAwait(false);
                    return null;
                }
            }
            else
            {
                var types = offered.Select(o => o.Type).Prepend((byte)offered.Count).ToArray();
                await stream.WriteAsync(types, cancellationToken).ConfigureAwait(false);
                var type = await stream.ReadU8Async(cancellationToken).ConfigureAwait(false);
                chosen = offered.FirstOrDefault(o => o.Type == type);
                if (chosen.Type == 0)
                {
                    return await this.FailAsync(stream, minor, $"Security type {type} was not offered", cancellationToken).ConfigureAwait(false);
                }
            }

            this.logger.LogDebug("RFB 3.{Minor} client chose security type {Type}", minor, chosen.Type);
            var result = chosen.Provider is null
                ? new RfbSecurityResult(true, stream)
                : await chosen.Provider.AuthenticateAsync(chosen.Type, stream, cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                return await this.FailAsync(result.Stream, minor, result.FailureReason ?? "Authentication failed", cancellationToken).ConfigureAwait(false);
            }

            if (chosen.Type != 1 || minor == 8)
            {
                await result.Stream.WriteU32Async(0, cancellationToken).ConfigureAwait(false);
            }

            return result.Stream;
        }

        private async Task<Stream?> FailAsync(Stream stream, int minor, string reason, CancellationToken cancellationToken)
        {
            this.logger.LogWarning("VNC security handshake failed: {Reason}", reason);
            await stream.WriteU32Async(1, cancellationToken).ConfigureAwait(false);
            if (minor == 8)
            {
                await stream.WriteStringAsync(reason, cancellationToken).ConfigureAwait(false);
            }

            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        private async Task ReceiveAsync(Stream stream, CancellationToken cancellationToken)
        {
            while (true)
            {
                var type = await stream.ReadU8Async(cancellationToken).ConfigureAwait(false);
                switch (type)
                {
                    case 0: // SetPixelFormat; colour-map formats are not supported and are served as true colour.
                        this.pixelFormat = PixelFormat.Parse((await stream.ReadBytesAsync(19, cancellationToken).ConfigureAwait(false)).AsSpan(3));
                        break;
                    case 2: // SetEncodings
                        var header = await stream.ReadBytesAsync(3, cancellationToken).ConfigureAwait(false);
                        var list = await stream.ReadBytesAsync(4 * BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1)), cancellationToken).ConfigureAwait(false);
                        this.encodings = ClientEncodings.Parse(list);
                        break;
                    case 3: // FramebufferUpdateRequest; the region is ignored, updates cover what changed.
                        var request = await stream.ReadBytesAsync(9, cancellationToken).ConfigureAwait(false);
                        this.updateRequests.Writer.TryWrite(request[0] != 0);
                        break;
                    case 4: // KeyEvent
                        var key = await stream.ReadBytesAsync(7, cancellationToken).ConfigureAwait(false);
                        this.Input(() => this.source.HandleKey(key[0] != 0, BinaryPrimitives.ReadUInt32BigEndian(key.AsSpan(3))));
                        break;
                    case 5: // PointerEvent
                        var pointer = await stream.ReadBytesAsync(5, cancellationToken).ConfigureAwait(false);
                        this.Input(() => this.source.HandlePointer(BinaryPrimitives.ReadUInt16BigEndian(pointer.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(pointer.AsSpan(3)), pointer[0]));
                        break;
                    case 6: // ClientCutText, ignored; a negative length is the extended clipboard format.
                        var cut = await stream.ReadBytesAsync(7, cancellationToken).ConfigureAwait(false);
                        await stream.ReadBytesAsync(Math.Abs(BinaryPrimitives.ReadInt32BigEndian(cut.AsSpan(3))), cancellationToken).ConfigureAwait(false);
                        break;
                    default:
                        throw new InvalidDataException($"Unsupported RFB client message type {type}.");
                }
            }
        }

        private void Input(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "The framebuffer source failed to handle VNC input");
            }
        }

        private async Task SendUpdatesAsync(Stream stream, int width, int height, CancellationToken cancellationToken)
        {
            byte[]? previous = null;
            var reader = this.updateRequests.Reader;
            while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var incremental = true;
                while (true)
                {
                    while (reader.TryRead(out var next))
                    {
                        incremental &= next;
                    }

                    var frame = this.source.Capture();
                    var announce = (frame.Width != width || frame.Height != height) && this.encodings.DesktopSize;
                    if (announce)
                    {
                        (width, height, incremental) = (frame.Width, frame.Height, false);
                    }

                    // Without DesktopSize the client keeps its size, so a resized frame is cropped or padded to it.
                    var pixels = frame.Width != width || frame.Height != height ? Crop(frame, width, height) : frame.Pixels;
                    (int X, int Y, int Width, int Height) dirty = !incremental || previous is null ? (0, 0, width, height) : Difference(previous, pixels, width, height);
                    if (dirty.Width > 0)
                    {
                        var message = this.EncodeUpdate(pixels, width, dirty, announce ? (width, height) : null);
                        await stream.WriteAsync(message, cancellationToken).ConfigureAwait(false);
                        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                        previous = pixels == frame.Pixels ? (byte[])pixels.Clone() : pixels;
                        break;
                    }

                    await Task.Delay(PollMilliseconds, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private byte[] EncodeUpdate(byte[] pixels, int stride, (int X, int Y, int Width, int Height) area, (int Width, int Height)? newSize)
        {
            var format = this.pixelFormat;
            var encodings = this.encodings;
            var rects = new List<(int X, int Y, int W, int H, int Encoding, byte[] Data)>();
            if (newSize is { } size)
            {
                rects.Add((0, 0, size.Width, size.Height, -223, []));
            }

            if (encodings.Tight && encodings.JpegQuality >= 0 && format.BitsPerPixel >= 16)
            {
                // Tight JPEG tiles, at most 2048 wide and about 64K pixels, as Tight decoders expect.
                var tileWidth = Math.Min(area.Width, 2048);
                var tileHeight = Math.Max(16, 65536 / tileWidth / 16 * 16);
                for (var y = area.Y; y < area.Y + area.Height; y += tileHeight)
                {
                    for (var x = area.X; x < area.X + area.Width; x += tileWidth)
                    {
                        var w = Math.Min(tileWidth, area.X + area.Width - x);
                        var h = Math.Min(tileHeight, area.Y + area.Height - y);
                        rects.Add((x, y, w, h, 7, this.EncodeTightJpeg(pixels, stride, x, y, w, h, encodings.JpegQuality)));
                    }
                }
            }
            else
            {
                rects.Add((area.X, area.Y, area.Width, area.Height, 0, format.Convert(pixels, stride, area.X, area.Y, area.Width, area.Height)));
            }

            this.logger.LogTrace("Sending {Count} rectangles of {Width}x{Height}, encoding {Encoding}", rects.Count, area.Width, area.Height, rects[^1].Encoding);
            var message = new MemoryStream();
            message.Write([0, 0]);
            message.Write(U16((ushort)rects.Count));
            foreach (var rect in rects)
            {
                message.Write(U16((ushort)rect.X));
                message.Write(U16((ushort)rect.Y));
                message.Write(U16((ushort)rect.W));
                message.Write(U16((ushort)rect.H));
                message.Write(U32((uint)rect.Encoding));
                message.Write(rect.Data);
            }

            return message.ToArray();
        }

        private byte[] EncodeTightJpeg(byte[] pixels, int stride, int x, int y, int width, int height, int quality)
        {
            var downsample = this.jpegParameters.Subsampling switch
            {
                TJSubsamplingOption.Chrominance444 => SKJpegEncoderDownsample.Downsample444,
                TJSubsamplingOption.Chrominance422 => SKJpegEncoderDownsample.Downsample422,
                _ => SKJpegEncoderDownsample.Downsample420,
            };
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque);
                using var pixmap = new SKPixmap(info, handle.AddrOfPinnedObject() + (((y * stride) + x) * 4), stride * 4);
                using var jpeg = pixmap.Encode(new SKJpegEncoderOptions(JpegQualities[quality], downsample, SKJpegEncoderAlphaOption.Ignore))
                    ?? throw new InvalidOperationException("JPEG encoding failed.");
                var data = jpeg.ToArray();

                // Compression control 0x90 (JPEG), then the length in the Tight compact form.
                var result = new List<byte>(data.Length + 4) { 0x90, (byte)((data.Length & 0x7F) | (data.Length > 0x7F ? 0x80 : 0)) };
                if (data.Length > 0x7F)
                {
                    result.Add((byte)(((data.Length >> 7) & 0x7F) | (data.Length > 0x3FFF ? 0x80 : 0)));
                    if (data.Length > 0x3FFF)
                    {
                        result.Add((byte)(data.Length >> 14));
                    }
                }

                result.AddRange(data);
                return result.ToArray();
            }
            finally
            {
                handle.Free();
            }
        }

        private static (int X, int Y, int Width, int Height) Difference(byte[] previous, byte[] current, int width, int height)
        {
            var a = MemoryMarshal.Cast<byte, uint>(previous);
            var b = MemoryMarshal.Cast<byte, uint>(current);
            int top = -1, bottom = -1, left = width, right = -1;
            for (var y = 0; y < height; y++)
            {
                var rowA = a.Slice(y * width, width);
                var rowB = b.Slice(y * width, width);
                var start = rowA.CommonPrefixLength(rowB);
                if (start == width)
                {
                    continue;
                }

                var end = width - 1;
                while (rowA[end] == rowB[end])
                {
                    end--;
                }

                top = top < 0 ? y : top;
                bottom = y;
                left = Math.Min(left, start);
                right = Math.Max(right, end);
            }

            return top < 0 ? (0, 0, 0, 0) : (left, top, right - left + 1, bottom - top + 1);
        }

        private static byte[] Crop(VncFramebuffer frame, int width, int height)
        {
            var result = new byte[width * height * 4];
            var rowBytes = Math.Min(width, frame.Width) * 4;
            for (var y = 0; y < Math.Min(height, frame.Height); y++)
            {
                Buffer.BlockCopy(frame.Pixels, y * frame.Width * 4, result, y * width * 4, rowBytes);
            }

            return result;
        }

        private static byte[] U16(ushort value)
        {
            var bytes = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
            return bytes;
        }

        private static byte[] U32(uint value)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            return bytes;
        }

        /// <summary>
        /// The encodings a client asked for that this server supports.
        /// </summary>
        private sealed record ClientEncodings(bool Tight, int JpegQuality, bool DesktopSize)
        {
            public static ClientEncodings Parse(byte[] list)
            {
                bool? tight = null;
                int quality = -1;
                var desktopSize = false;
                for (var i = 0; i < list.Length; i += 4)
                {
                    var encoding = BinaryPrimitives.ReadInt32BigEndian(list.AsSpan(i));
                    if (encoding is 0 or 7)
                    {
                        tight ??= encoding == 7;
                    }
                    else if (encoding is >= -32 and <= -23)
                    {
                        quality = encoding + 32;
                    }
                    else if (encoding == -223)
                    {
                        desktopSize = true;
                    }
                }

                return new ClientEncodings(tight == true, quality, desktopSize);
            }
        }

        /// <summary>
        /// An RFB true-colour pixel format.
        /// </summary>
        private sealed record PixelFormat(int BitsPerPixel, int Depth, bool BigEndian, int RedMax, int GreenMax, int BlueMax, int RedShift, int GreenShift, int BlueShift)
        {
            public static readonly PixelFormat Server = new(32, 24, false, 255, 255, 255, 16, 8, 0);

            public static PixelFormat Parse(ReadOnlySpan<byte> data) => new(
                data[0], data[1], data[2] != 0, BinaryPrimitives.ReadUInt16BigEndian(data[4..]), BinaryPrimitives.ReadUInt16BigEndian(data[6..]), BinaryPrimitives.ReadUInt16BigEndian(data[8..]), data[10], data[11], data[12]);

            public byte[] ToBytes()
            {
                var bytes = new byte[16];
                (bytes[0], bytes[1], bytes[2], bytes[3]) = ((byte)this.BitsPerPixel, (byte)this.Depth, (byte)(this.BigEndian ? 1 : 0), 1);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(4), (ushort)this.RedMax);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(6), (ushort)this.GreenMax);
                BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(8), (ushort)this.BlueMax);
                (bytes[10], bytes[11], bytes[12]) = ((byte)this.RedShift, (byte)this.GreenShift, (byte)this.BlueShift);
                return bytes;
            }

            /// <summary>
            /// Converts a rectangle of B, G, R, X pixels to this format.
            /// </summary>
            public byte[] Convert(byte[] pixels, int stride, int x, int y, int width, int height)
            {
                var bytesPerPixel = this.BitsPerPixel / 8;
                var result = new byte[width * height * bytesPerPixel];
                var native = this with { Depth = 24 } == Server;
                var o = 0;
                for (var row = y; row < y + height; row++)
                {
                    var i = ((row * stride) + x) * 4;
                    if (native)
                    {
                        Buffer.BlockCopy(pixels, i, result, o, width * 4);
                        o += width * 4;
                        continue;
                    }

                    for (var end = i + (width * 4); i < end; i += 4, o += bytesPerPixel)
                    {
                        var value = (uint)(((((pixels[i + 2] * this.RedMax) + 127) / 255) << this.RedShift)
                            | ((((pixels[i + 1] * this.GreenMax) + 127) / 255) << this.GreenShift)
                            | ((((pixels[i] * this.BlueMax) + 127) / 255) << this.BlueShift));
                        for (var b = 0; b < bytesPerPixel; b++)
                        {
                            result[o + (this.BigEndian ? bytesPerPixel - 1 - b : b)] = (byte)(value >> (8 * b));
                        }
                    }
                }

                return result;
            }
        }
    }
}
