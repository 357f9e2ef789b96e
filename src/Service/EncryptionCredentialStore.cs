namespace Keysight.Gateways.Service;

using System;
using System.IO;
using System.IO.Abstractions;
using System.Security.Cryptography;
using System.Text;
using Keysight.Gateways.Licensing;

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
    /// Returns the identifier of this machine, falling back to the user and machine names.
    /// </summary>
    private static string GetMachineSecret()
    {
        try
        {
            return ComputerId.ForThisPlatform(new FileSystem()).CalculateComputerId();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Security.SecurityException or PlatformNotSupportedException)
        {
            return $"{Environment.UserName}@{Environment.MachineName}";
        }
    }
}
