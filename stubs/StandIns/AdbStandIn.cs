// Stand-in for Android's adb with one device (or the devices named in ADB_STANDIN_DEVICES) that runs a scrcpy server:
// it streams ffmpeg's test pattern (libx264, Annex-B) over the reverse tunnel and logs the control messages it receives.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace StandIns;

/// <summary>
/// The <c>adb</c> verb: <c>adb [-s SERIAL] devices|reverse|shell|push ...</c>. Each call is a new process, so the reverse tunnels
/// live in the file <c>tunnels</c> of <c>ADB_STANDIN_DIR</c> (default: adb-standin in the temporary folder), next to
/// <c>control.log</c>. <c>ADB_STANDIN_DEVICES</c> lists the serials, comma-separated (default emulator-5554; <c>none</c>: no device).
/// </summary>
public sealed class AdbStandIn
{
    /// <summary>The screen size of the device, in portrait.</summary>
    private const int ScreenWidth = 720, ScreenHeight = 1280;

    private readonly string directory = Environment.GetEnvironmentVariable("ADB_STANDIN_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "adb-standin");

    private string TunnelsFile => Path.Combine(this.directory, "tunnels");

    /// <summary>
    /// Runs one adb command; returns its exit code.
    /// </summary>
    public int Run(string[] args)
    {
        var devices = (Environment.GetEnvironmentVariable("ADB_STANDIN_DEVICES") ?? "emulator-5554").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(d => d != "none").ToList();
        var serial = args is ["-s", var s, ..] ? s : null;
        args = serial is null ? args : args[2..];
        var error = args is [] ? "Usage: adb [-s SERIAL] devices|reverse|shell|push ..."
            : args[0] == "devices" ? null
            : serial is not null ? (devices.Contains(serial) ? null : $"adb: device '{serial}' not found")
            : devices.Count == 0 ? "adb: no devices/emulators found" : devices.Count > 1 ? "adb: more than one device/emulator" : null;
        if (error is not null)
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        Directory.CreateDirectory(this.directory);
        var tunnels = File.Exists(this.TunnelsFile) ? File.ReadAllLines(this.TunnelsFile).ToList() : [];
        switch (args)
        {
            case ["devices"]:
                Console.WriteLine($"List of devices attached\n{string.Concat(devices.Select(d => $"{d}\tdevice\n"))}");
                return 0;
            case ["reverse", "--remove-all"]:
                File.WriteAllText(this.TunnelsFile, string.Empty);
                return 0;
            case ["reverse", "--remove", var remote]:
                File.WriteAllLines(this.TunnelsFile, tunnels.Where(t => t.Split(' ')[0] != remote));
                return 0;
            case ["reverse", var remote, var local]:
                File.WriteAllLines(this.TunnelsFile, tunnels.Where(t => t.Split(' ')[0] != remote).Append($"{remote} {local}"));
                return 0;
            case ["push", var file, ..]:
                Console.WriteLine($"{file}: 1 file pushed.");
                return 0;
            case ["shell", ..] when Array.IndexOf(args, "com.genymobile.scrcpy.Server") is var i and > 0:
                return this.RunServer(args[(i + 1)..], tunnels);
            case ["shell", ..]:
                return 0;
            default:
                Console.Error.WriteLine($"adb: unknown command {string.Join(' ', args)}");
                return 1;
        }
    }

    /// <summary>
    /// The scrcpy server: VERSION key=value...; connects the video and control sockets to the tunnel of its scid.
    /// </summary>
    private int RunServer(string[] args, List<string> tunnels)
    {
        var log = Path.Combine(this.directory, "control.log");
        File.AppendAllText(log, $"server {string.Join(' ', args)}\n");
        var options = args.Select(a => a.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        var port = tunnels.Select(t => t.Split(' ')).FirstOrDefault(t => t[0] == $"localabstract:scrcpy_{options.GetValueOrDefault("scid")}" && t[1].StartsWith("tcp:"))?[1][4..];
        if (port is null)
        {
            Console.Error.WriteLine("ERROR: Could not connect to the client: no reverse tunnel");
            return 1;
        }

        // The video size follows max_size as scrcpy computes it: the larger side is capped, both are multiples of 8.
        int maxSize = int.Parse(options.GetValueOrDefault("max_size", "0")), width = ScreenWidth, height = ScreenHeight;
        if (maxSize > 0 && ScreenHeight > maxSize)
        {
            (width, height) = (((ScreenWidth * maxSize / ScreenHeight) + 4) & ~7, maxSize & ~7);
        }

        int fps = int.Parse(options.GetValueOrDefault("max_fps", "0")) is > 0 and < 10 and var f ? f : 10;
        using var video = new TcpClient("127.0.0.1", int.Parse(port));
        using var control = new TcpClient("127.0.0.1", int.Parse(port));
        new Thread(() => LogControl(control.GetStream(), log, width, height)) { IsBackground = true }.Start();
        using var ffmpeg = Process.Start(new ProcessStartInfo(
            "ffmpeg",
            ["-hide_banner", "-loglevel", "error", "-re", "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate={fps}", "-c:v", "libx264", "-preset", "ultrafast",
             "-tune", "zerolatency", "-x264-params", "sliced-threads=0", "-pix_fmt", "yuv420p", "-b:v", options.GetValueOrDefault("video_bit_rate", "8000000"), "-f", "h264", "pipe:1"])
        { RedirectStandardOutput = true })!;
        try
        {
            var meta = new byte[76];
            Encoding.UTF8.GetBytes("Stand-in device").CopyTo(meta, 0);
            BinaryPrimitives.WriteUInt32BigEndian(meta.AsSpan(64), 0x68323634);
            BinaryPrimitives.WriteInt32BigEndian(meta.AsSpan(68), width);
            BinaryPrimitives.WriteInt32BigEndian(meta.AsSpan(72), height);
            video.GetStream().Write(meta);
            SendPackets(ffmpeg.StandardOutput.BaseStream, video.GetStream(), fps);
        }
        catch (IOException)
        {
            // The client closed the video socket.
        }
        finally
        {
            ffmpeg.Kill();
        }

        return 0;
    }

    /// <summary>
    /// Splits the Annex-B stream into scrcpy packets: SPS and PPS as one config packet, then one packet per frame.
    /// </summary>
    private static void SendPackets(Stream h264, Stream socket, int fps)
    {
        var buffer = new List<byte>();
        var packet = new List<byte>();
        var chunk = new byte[65536];
        long frame = 0;
        for (int read; (read = h264.Read(chunk)) > 0;)
        {
            buffer.AddRange(chunk.AsSpan(0, read));

            // A NAL unit ends where the next start code begins.
            for (int next; (next = StartCode(buffer)) > 0; buffer.RemoveRange(0, next))
            {
                var type = buffer[buffer[2] == 1 ? 3 : 4] & 0x1F;
                if (type is not (7 or 8) && packet.Count > 0 && (packet[packet[2] == 1 ? 3 : 4] & 0x1F) == 7)
                {
                    Send(1UL << 63);
                }

                packet.AddRange(buffer.GetRange(0, next));
                if (type is 1 or 5)
                {
                    Send((type == 5 ? 1UL << 62 : 0) | (ulong)(frame++ * 1_000_000 / fps));
                }
            }
        }

        void Send(ulong pts)
        {
            var header = new byte[12];
            BinaryPrimitives.WriteUInt64BigEndian(header, pts);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(8), packet.Count);
            socket.Write([.. header, .. packet]);
            packet.Clear();
        }

        static int StartCode(List<byte> data)
        {
            for (int i = 3; i + 2 < data.Count; i++)
            {
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                {
                    return data[i - 1] == 0 ? i - 1 : i;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// Appends each control message to the log, touch positions in device coordinates.
    /// </summary>
    private static void LogControl(NetworkStream stream, string log, int width, int height)
    {
        try
        {
            for (int type; (type = stream.ReadByte()) >= 0;)
            {
                var m = new byte[type switch { 2 => 31, 0 => 13, _ => 0 }];
                stream.ReadExactly(m);
                int x = m.Length < 31 ? 0 : BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(9)), y = m.Length < 31 ? 0 : BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(13));
                File.AppendAllText(log, type switch
                {
                    2 when BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(17)) != (uint)((width << 16) | height) => "touch ignored: its screen size is not the video size\n",
                    2 => $"touch {(m[0] switch { 0 => "down", 1 => "up", _ => "move" })} {x * ScreenWidth / width},{y * ScreenHeight / height}\n",
                    0 => $"key {(m[0] == 0 ? "down" : "up")} {BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(1))} meta {BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(9))}\n",
                    _ => $"unknown control message type {type}\n",
                });
                if (m.Length == 0)
                {
                    return;
                }
            }
        }
        catch (IOException)
        {
        }
    }
}
