namespace Keysight.Gateways.Service;

using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>
/// Keeps passwords in the connection entry, encrypted with AES-GCM under a key derived from an
/// identifier of this machine. The entry holds Base64 of nonce|tag|ciphertext; the connection id
/// is authenticated with it, so a value only decrypts for the connection it was saved for.
/// </summary>
public class EncryptionCredentialStore : ICredentialStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> Key = new Lazy<byte[]>(() => HKDF.DeriveKey(
        HashAlgorithmName.SHA256,
        Encoding.UTF8.GetBytes(GetMachineSecret()),
        32,
        Encoding.UTF8.GetBytes("Eggplant Gateway"),
        Encoding.UTF8.GetBytes("Studio connection credentials")));

    /// <inheritdoc/>
    public string SavePassword(string connectionId, string password)
    {
        ArgumentNullException.ThrowIfNull(connectionId);
        ArgumentNullException.ThrowIfNull(password);

        var plaintext = Encoding.UTF8.GetBytes(password);
        var result = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, plaintext, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), Encoding.UTF8.GetBytes(connectionId));
        return Convert.ToBase64String(result);
    }

    /// <inheritdoc/>
    public string? GetPassword(string connectionId, string storedValue)
    {
        ArgumentNullException.ThrowIfNull(connectionId);

        try
        {
            var data = Convert.FromBase64String(storedValue ?? string.Empty);
            if (data.Length < NonceSize + TagSize)
            {
                return null;
            }

            var plaintext = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key.Value, TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plaintext, Encoding.UTF8.GetBytes(connectionId));
            return Encoding.UTF8.GetString(plaintext);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // Saved on another machine, for another connection, or tampered with.
            return null;
        }
    }

    /// <summary>
    /// Returns an identifier of this machine, falling back to the user and machine names.
    /// </summary>
    private static string GetMachineSecret()
    {
        string? id = null;

        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = key?.GetValue("MachineGuid") as string;
            }
            else if (OperatingSystem.IsMacOS())
            {
                using var ioreg = Process.Start(new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice") { RedirectStandardOutput = true, UseShellExecute = false });
                var output = ioreg!.StandardOutput.ReadToEnd();
                ioreg.WaitForExit();
                var match = Regex.Match(output, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                id = match.Success ? match.Groups[1].Value : null;
            }
            else
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        id = File.ReadAllText(path).Trim();
                        break;
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
        {
            id = null;
        }

        return string.IsNullOrEmpty(id) ? $"{Environment.UserName}@{Environment.MachineName}" : id;
    }
}
