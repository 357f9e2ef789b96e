namespace Keysight.Gateways.Service;

using System;
using System.Text;

/// <summary>
/// Keeps passwords in the connection entry, XORed with a fixed key and Base64 encoded.
/// This hides them from a casual look; it is not encryption.
/// </summary>
public class ObfuscationCredentialStore : ICredentialStore
{
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("Eggplant Gateway obfuscation key");

    /// <inheritdoc/>
    public string SavePassword(string connectionId, string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        return Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(password)));
    }

    /// <inheritdoc/>
    public string? GetPassword(string connectionId, string storedValue)
    {
        if (string.IsNullOrEmpty(storedValue))
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(Xor(Convert.FromBase64String(storedValue)));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[] Xor(byte[] data)
    {
        for (int i = 0; i < data.Length; i++)
        {
            data[i] ^= Key[i % Key.Length];
        }

        return data;
    }
}
