namespace Keysight.Gateways.Service;

/// <summary>
/// Keeps the passwords of Studio connections.
/// </summary>
/// <remarks>
/// <c>connectionId</c> names one secret: the connection id for its <c>password</c>, and
/// <c>&lt;connection id&gt;/&lt;property path&gt;</c> for any other secret of the connection.
/// </remarks>
public interface ICredentialStore
{
    /// <summary>
    /// Stores <paramref name="password"/> for a connection and returns the value to write into the connection entry.
    /// </summary>
    string SavePassword(string connectionId, string password);

    /// <summary>
    /// Returns the password of a connection from the value its entry holds, or null if it cannot be found.
    /// </summary>
    string? GetPassword(string connectionId, string storedValue);
}
