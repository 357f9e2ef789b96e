// Stand-in for Android's adb with one device (or the devices named in ADB_STANDIN_DEVICES) that runs a scrcpy server:
// it streams ffmpeg's test pattern (libx264, Annex-B) over the reverse tunnel and logs the control messages it receives.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace StandIns;

/// <summary>
/// The <c>adb</c> verb: <c>adb [-s SERIAL] devices|reverse|shell|push ...</c>. Each call is a new process, so the reverse
/// tunnels live in the file <c>tunnels</c> of <c>ADB_STANDIN_DIR</c> (default: adb-standin in the temporary folder), next
/// to <c>control.log</c>. <c>ADB_STANDIN_DEVICES</c> lists the serials, comma-separated (default emulator-5554; <c>none</c>: no device).
/// </summary>
public sealed class AdbStandIn
{
    /// <summary>The screen size of the device, in portrait.</summary>
    private const int ScreenWidth = 720, ScreenHeight = 1280;

    private readonly string directory = Environment.GetEnvironmentVariable("ADB_STANDIN_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "adb-standin");

    private string Tunnels => Path.Combine(this.directory, "tunnels");

    private string ControlLog => Path.Combine(this.directory, "control.log");

    /// <summary>
    /// Runs one adb command; returns its exit code.
    /// </summary>
    public int Run(string[] args)
    {
        var devices = (Environment.GetEnvironmentVariable("ADB_STANDIN_DEVICES") ?? "emulator-5554").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(d => d != "none").ToList();
        string? serial = null;
        if (args.Length >= 2 && args[0] == "-s")
        {
            (serial, args) = (args[1], args[2..]);
        }

        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: adb [-s SERIAL] devices|reverse|shell|push ...");
            return 1;
        }

        if (args[0] == "devices")
        {
            Console.WriteLine("List of devices attached");
            devices.ForEach(d => Console.WriteLine($"{d}\tdevice"));
            Console.WriteLine();
            return 0;
        }

        var error = serial is not null ? (devices.Contains(serial) ? null : $"adb: device '{serial}' not found")
            : devices.Count switch { 0 => "adb: no devices/emulators found", 1 => null, _ => "adb: more than one device/emulator" };
        if (error is not null)
        {
            Console.Error.WriteLine(error);
            return 1;
        }

        Directory.CreateDirectory(this.directory);
        switch (args[0])
        {
            case "reverse":
                var tunnels = File.Exists(this.Tunnels) ? File.ReadAllLines(this.Tunnels).ToList() : [];
                tunnels.RemoveAll(t => args[1] == "--remove-all" || t.Split(' ')[0] == args[^(args[1] == "--remove" ? 1 : 2)]);
                if (!args[1].StartsWith("--", StringComparison.Ordinal))
                {
                    tunnels.Add($"{args[1]} {args[2]}");
                }

                File.WriteAllLines(this.Tunnels, tunnels);
                return 0;
            case "push":
                Console.WriteLine($"{args[1]}: 1 file pushed.");
                return 0;
            case "shell" when args.Contains("com.genymobile.scrcpy.Server"):
                return this.RunServer(args[(Array.IndexOf(args, "com.genymobile.scrcpy.Server") + 1)..]);
            case "shell":
                return 0;
            default:
                Console.Error.WriteLine($"adb: unknown command {args[0]}");
                return 1;
        }
    }

    /// <summary>
    /// The scrcpy server: VERSION key=value...; connects the video and control sockets to the tunnel of its scid.
    /// </summary>
    private int RunServer(string[] args)
    {
        var options = args.Skip(1).Select(a => a.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        File.AppendAllText(this.ControlLog, $"server {string.Join(' ', args)}\n");
        var tunnel = File.Exists(this.Tunnels) ? File.ReadAllLines(this.Tunnels).Select(l => l.Split(' ')).FirstOrDefault(t => t[0] == $"localabstract:scrcpy_{options.GetValueOrDefault("scid")}") : null;
        if (tunnel is null || !tunnel[1].StartsWith("tcp:", StringComparison.Ordinal))
        {
            Console.Error.WriteLine("ERROR: Could not connect to the client: no reverse tunnel");
            return 1;
        }

        // The video size follows max_size as scrcpy computes it: the larger side is capped, both are multiples of 8.
        int maxSize = int.Parse(options.GetValueOrDefault("max_size", "0"), CultureInfo.InvariantCulture), width = ScreenWidth, height = ScreenHeight;
        if (maxSize > 0 && ScreenHeight > maxSize)
        {
            (width, height) = (((ScreenWidth * maxSize / ScreenHeight) + 4) & ~7, maxSize & ~7);
        }

        int port = int.Parse(tunnel[1][4..], CultureInfo.InvariantCulture);
        int fps = Math.Clamp(int.Parse(options.GetValueOrDefault("max_fps", "0"), CultureInfo.InvariantCulture), 0, 15) is var f && f > 0 ? f : 15;
        using var video = new TcpClient("127.0.0.1", port);
        using var control = new TcpClient("127.0.0.1", port);
        var controlThread = new Thread(() => this.LogControl(control.GetStream(), width, height)) { IsBackground = true };
        controlThread.Start();

        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg")
        {
            ArgumentList =
            {
                "-hide_banner", "-loglevel", "error", "-re", "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate={fps}", "-c:v", "libx264", "-preset", "ultrafast",
                "-tune", "zerolatency", "-x264-params", "sliced-threads=0", "-pix_fmt", "yuv420p", "-b:v", options.GetValueOrDefault("video_bit_rate", "8000000"), "-f", "h264", "pipe:1",
            },
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        try
        {
            var stream = video.GetStream();
            var meta = new byte[76];
            Encoding.UTF8.GetBytes("Stand-in device").CopyTo(meta, 0);
            BinaryPrimitives.WriteUInt32BigEndian(meta.AsSpan(64), 0x68323634);
            BinaryPrimitives.WriteInt32BigEndian(meta.AsSpan(68), width);
            BinaryPrimitives.WriteInt32BigEndian(meta.AsSpan(72), height);
            stream.Write(meta);
            SendPackets(ffmpeg.StandardOutput.BaseStream, stream, fps);
        }
        catch (IOException)
        {
            // The client closed the video socket.
        }
        finally
        {
            ffmpeg.Kill();
            controlThread.Join(TimeSpan.FromSeconds(2));
        }

        return 0;
    }

    /// <summary>
    /// Splits the Annex-B stream into scrcpy packets: SPS and PPS as one config packet, then one packet per frame.
    /// </summary>
    private static void SendPackets(Stream h264, Stream socket, int fps)
    {
        var buffer = new List<byte>();
        var pending = new List<byte>();
        var chunk = new byte[65536];
        long frame = 0;
        bool config = false;
        for (int read; (read = h264.Read(chunk)) > 0;)
        {
            buffer.AddRange(chunk.AsSpan(0, read));

            // Each NAL unit ends where the next start code begins.
            for (int next; (next = StartCode(buffer, 3)) > 0; buffer.RemoveRange(0, next))
            {
                var type = buffer[buffer[2] == 1 ? 3 : 4] & 0x1F;
                if (type is 7 or 8)
                {
                    config = true;
                }
                else if (config)
                {
                    Send(pending, 1UL << 63);
                    config = false;
                }

                pending.AddRange(buffer.GetRange(0, next));
                if (type is 1 or 5)
                {
                    Send(pending, (type == 5 ? 1UL << 62 : 0) | (ulong)(frame++ * 1_000_000 / fps));
                }
            }
        }

        void Send(List<byte> packet, ulong pts)
        {
            var header = new byte[12];
            BinaryPrimitives.WriteUInt64BigEndian(header, pts);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(8), packet.Count);
            socket.Write(header);
            socket.Write(packet.ToArray());
            packet.Clear();
        }

        static int StartCode(List<byte> data, int from)
        {
            for (int i = from; i + 2 < data.Count; i++)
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
    private void LogControl(NetworkStream stream, int width, int height)
    {
        try
        {
            var type = new byte[1];
            while (stream.ReadAtLeast(type, 1, false) == 1)
            {
                string line;
                if (type[0] == 2)
                {
                    var m = new byte[31];
                    stream.ReadExactly(m);
                    int x = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(9)), y = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(13));
                    int w = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(17)), h = BinaryPrimitives.ReadUInt16BigEndian(m.AsSpan(19));
                    line = (w, h) == (width, height)
                        ? $"touch {(m[0] switch { 0 => "down", 1 => "up", 2 => "move", _ => m[0].ToString(CultureInfo.InvariantCulture) })} {x * ScreenWidth / w},{y * ScreenHeight / h}"
                        : $"touch ignored: screen size {w}x{h} is not the video size {width}x{height}";
                }
                else if (type[0] == 0)
                {
                    var m = new byte[13];
                    stream.ReadExactly(m);
                    line = $"key {(m[0] == 0 ? "down" : "up")} {BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(1))} meta {BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(9))}";
                }
                else
                {
                    File.AppendAllText(this.ControlLog, $"unknown control message type {type[0]}\n");
                    return;
                }

                File.AppendAllText(this.ControlLog, line + "\n");
            }
        }
        catch (IOException)
        {
        }
    }
}
