using System.CommandLine.IO;
using System.IO.Abstractions;
using System.Net;
using System.Net.Sockets;
using SkiaSharp;
using Keysight.Vnc.RemoteViewing;
using Xunit;

namespace Keysight.Gateways.Tests;

/// <summary>
/// Tests that change process-wide environment variables (HOME, PATH, EPGW_*, ASPNETCORE_URLS) or
/// start gateways (which read $HOME/GNUstep) run here, one at a time.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection
{
}

/// <summary>
/// A temporary folder, deleted at the end; <see cref="Settings"/> is the --settings directory.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Directory.CreateDirectory(this.Home);
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("epgw-tests-").FullName;

    public string Settings => this.Path("settings");

    /// <summary>
    /// Gets the folder "home", created with this folder: HOME must exist, or .NET reports an empty home folder
    /// and the program writes GNUstep/ into the current directory.
    /// </summary>
    public string Home => this.Path("home");

    public string Path(string name) => System.IO.Path.Combine(this.Root, name);

    /// <summary>Writes a 4x4 red PNG and returns its path.</summary>
    public string RedPng(string name = "red.png")
    {
        using var bitmap = new SKBitmap(4, 4);
        bitmap.Erase(SKColors.Red);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(this.Path(name), data.ToArray());
        return this.Path(name);
    }

    public GatewaySettingsStore Store() => new(
        new GatewaySettingsStoreOptions { ConfigurationDirectory = this.Settings, LogOptions = { LogDirectory = this.Path("Logs") } },
        new FileSystem(),
        Program.Gateways);

    public void Dispose()
    {
        try
        {
            Directory.Delete(this.Root, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>
/// Sets environment variables and puts the old values back when disposed.
/// </summary>
public sealed class EnvironmentScope : IDisposable
{
    private readonly Dictionary<string, string?> saved = new();

    public EnvironmentScope Set(string name, string? value)
    {
        this.saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
        return this;
    }

    public void Dispose()
    {
        foreach (var (name, value) in this.saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }
    }
}

/// <summary>
/// EPGW_* variables from a dictionary instead of the process environment.
/// </summary>
public class DictionaryVariables(IDictionary<string, string> values) : GatewayEnvironmentVariables
{
    public override string? GetValue(string name) => values.TryGetValue(name, out var value) ? value : null;
}

public static class Cli
{
    /// <summary>Runs the program from its own start; returns the exit code and what it wrote.</summary>
    public static async Task<(int Code, string Out, string Error)> Run(params string[] args)
    {
        var console = new TestConsole();
        var code = await Task.Run(() => Program.Run(args, console)).WaitAsync(TimeSpan.FromSeconds(60));
        return (code, console.Out.ToString()!, console.Error.ToString()!);
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Returns the path of a wrapper script in stubs/bin, found above the test assembly.</summary>
    public static string Stub(string name)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var path = System.IO.Path.Combine(dir.FullName, "stubs", "bin", name);
            if (File.Exists(path))
            {
                return path;
            }
        }

        throw new FileNotFoundException($"stubs/bin/{name} was not found above the test assembly.");
    }

    /// <summary>Waits until something listens on the port (at most 15 s).</summary>
    public static async Task WaitForPort(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>Connects an RFB client, retrying while the port does not listen yet (at most 15 s).</summary>
    public static async Task<VncClient> ConnectVnc(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try
            {
                return await VncClient.ConnectAsync($"127.0.0.1:{port}", null, CancellationToken.None);
            }
            catch (IOException ex) when (ex.InnerException is SocketException && DateTime.UtcNow < deadline)
            {
                await Task.Delay(100);
            }
        }
    }
}
