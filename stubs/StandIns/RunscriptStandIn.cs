// Stand-in for the test tool's runscript: connects to the VNC server, logs each script line as a step and writes
// LogFile.txt, LogFile.xml and Screenshot.png where the gateway's ScriptRunner looks for them.
using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;
using Keysight.Vnc.RemoteViewing;

namespace StandIns;

/// <summary>
/// The <c>runscript</c> verb: <c>runscript &lt;script&gt; -host H -port N -type vnc [-password P]</c>.
/// </summary>
public sealed class RunscriptStandIn
{
    /// <summary>Path of the LogFile.txt of this run.</summary>
    private string logFile = string.Empty;

    /// <summary>
    /// Runs the script against the VNC server; returns 0 on success, 1 on failure.
    /// </summary>
    public int Run(string[] args)
    {
        string? script = null, password = null;
        string host = "127.0.0.1", type = "vnc";
        int port = VncClient.DefaultPort;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"Missing value for {args[i]}");
                switch (args[i].ToLowerInvariant())
                {
                    case "-host": host = Value(); break;
                    case "-port": port = int.Parse(Value(), CultureInfo.InvariantCulture); break;
                    case "-type": type = Value(); break;
                    case "-password": password = Value(); break;
                    default:
                        script = args[i].StartsWith('-') || script != null ? throw new ArgumentException($"Unexpected argument '{args[i]}'") : args[i];
                        break;
                }
            }

            script = Path.GetFullPath(script ?? throw new ArgumentException("No script given"));
            if (!type.Equals("vnc", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Unsupported connection type '{type}'");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            Console.Error.WriteLine($"runscript: {ex.Message}");
            Console.Error.WriteLine("Usage: runscript <script> -host <host> -port <port> -type vnc [-password <password>]");
            return 1;
        }

        var name = Path.GetFileNameWithoutExtension(script);
        string runDir;
        try
        {
            runDir = CreateRunFolder(Path.Combine(Path.GetDirectoryName(script)!, "..", "Results", name));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"runscript: cannot create the results folder: {ex.Message}");
            return 1;
        }

        this.logFile = Path.Combine(runDir, "LogFile.txt");
        var clock = Stopwatch.StartNew();
        var started = DateTime.Now;
        this.Log("START", string.Empty, $"{name}_{Guid.NewGuid()}");
        Console.WriteLine($"Running {script}; results in {runDir}");

        string? error = null;
        try
        {
            // Only lines that begin with a comment marker are dropped, so the later lines of a (*
            // block comment that runs over several lines are logged as steps.
            var steps = File.ReadAllLines(script).Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("--") && !l.StartsWith("//") && !l.StartsWith("(*"))
                .ToList();

            Console.WriteLine($"Connecting to VNC server {host}:{port}");
            using var vnc = VncClient.ConnectAsync(host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}", password, CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine($"Connected to '{vnc.Name}' ({vnc.Width}x{vnc.Height})");
            this.Log("Connect", $"Connected to '{vnc.Name}' ({vnc.Width}x{vnc.Height}) at {host}:{port}", vnc.ServerVersion);
            if (vnc.Width > 0 && vnc.Height > 0)
            {
                File.WriteAllBytes(Path.Combine(runDir, "Screenshot.png"), Png.Encode(vnc.Width, vnc.Height, vnc.Rgb));
                this.Log("CaptureScreen", "Screenshot.png", $"{vnc.Width}x{vnc.Height}");
            }

            // Steps are only written to the log and nothing is sent over the VNC connection, so a
            // run fails here only when reading the script, connecting, saving the screenshot or
            // writing the log throws, while the real runscript runs each command.
            for (int i = 0; i < steps.Count; i++)
            {
                Console.WriteLine($"Step {i + 1}/{steps.Count}: {steps[i]}");
                this.Log("Log", steps[i], string.Empty);
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Console.Error.WriteLine($"runscript: {error}");
        }

        var elapsed = clock.Elapsed;
        var summary = $"Execution Time {(int)elapsed.TotalHours}:{elapsed:mm\\:ss} {Path.GetFileName(script)}";
        this.Log(error is null ? "SUCCESS" : "FAILURE", summary, error ?? string.Empty);
        WriteJUnit(Path.Combine(runDir, "LogFile.xml"), name, started, elapsed, error);
        Console.WriteLine(error is null ? $"SUCCESS {summary}" : $"FAILURE {summary}");
        return error is null ? 0 : 1;
    }

    /// <summary>
    /// Creates a new RunHistory-yyyyMMdd_HHmmss folder (suffixed if taken) under the script's results folder.
    /// </summary>
    private static string CreateRunFolder(string resultsDir)
    {
        var stamp = "RunHistory-" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var dir = Path.Combine(Path.GetFullPath(resultsDir), stamp);
        for (int n = 2; Directory.Exists(dir); n++)
        {
            dir = Path.Combine(Path.GetFullPath(resultsDir), $"{stamp}_{n}");
        }

        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Appends one tab-separated line (date, action, message, annotation) to the log file and closes it.
    /// </summary>
    private void Log(string action, string message, string annotation)
    {
        static string Clean(string s) => s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        var now = DateTime.Now;
        var date = now.ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture) + now.ToString(".fff", CultureInfo.InvariantCulture);
        File.AppendAllText(this.logFile, $"{date}\t{action}\t{Clean(message)}\t{Clean(annotation)}\n");
    }

    /// <summary>
    /// Writes a JUnit file with one test case for the script, and a failure element if it failed.
    /// </summary>
    private static void WriteJUnit(string path, string name, DateTime started, TimeSpan elapsed, string? error)
    {
        var seconds = elapsed.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture);
        var failures = error is null ? "0" : "1";
        var testcase = new XElement("testcase", new XAttribute("name", name), new XAttribute("classname", name), new XAttribute("time", seconds));
        if (error is not null)
        {
            testcase.Add(new XElement("failure", new XAttribute("message", error), error));
        }

        new XDocument(new XElement(
            "testsuites",
            new XAttribute("tests", 1),
            new XAttribute("failures", failures),
            new XElement(
                "testsuite",
                new XAttribute("name", name),
                new XAttribute("tests", 1),
                new XAttribute("failures", failures),
                new XAttribute("errors", 0),
                new XAttribute("time", seconds),
                new XAttribute("timestamp", started.ToString("s", CultureInfo.InvariantCulture)),
                new XElement("properties"),
                testcase))).Save(path);
    }
}
