namespace Keysight.Gateways.Service;

using System;
using System.Diagnostics;

/// <summary>
/// Keeps passwords in the macOS keychain, as generic passwords of the service <c>Eggplant Gateway</c>
/// with the connection id as account, through the <c>security</c> tool; the connection entry only holds a marker.
/// </summary>
public class MacCredentialStore : ICredentialStore
{
    /// <summary>
    /// The value written into the connection entry in place of the password.
    /// </summary>
    public const string Marker = "Keychain";

    private const string Service = "Eggplant Gateway";

    /// <summary>
    /// The exit code of <c>security</c> when the item is not in the keychain.
    /// </summary>
    private const int ItemNotFound = 44;

    /// <inheritdoc/>
    public string SavePassword(string connectionId, string password)
    {
        ArgumentNullException.ThrowIfNull(connectionId);
        ArgumentNullException.ThrowIfNull(password);

        // Note: the password is passed on the command line of the security tool.
        var (exitCode, _, error) = Security("add-generic-password", "-U", "-s", Service, "-a", connectionId, "-w", password);
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Could not store the password of '{connectionId}' in the keychain: {error}");
        }

        return Marker;
    }

    /// <inheritdoc/>
    public string? GetPassword(string connectionId, string storedValue)
    {
        ArgumentNullException.ThrowIfNull(connectionId);

        var (exitCode, output, error) = Security("find-generic-password", "-s", Service, "-a", connectionId, "-w");
        return exitCode switch
        {
            0 => output.EndsWith('\n') ? output[..^1] : output,
            ItemNotFound => null,
            _ => throw new InvalidOperationException($"Could not read the password of '{connectionId}' from the keychain: {error}"),
        };
    }

    private static (int ExitCode, string Output, string Error) Security(params string[] arguments)
    {
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("The keychain is only available on macOS.");
        }

        var startInfo = new ProcessStartInfo("/usr/bin/security")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)!;

        // The tool writes a few lines at most, so reading one stream after the other cannot block.
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Trim());
    }
}
