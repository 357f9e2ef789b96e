namespace Keysight.Gateways.Service;

using System;

/// <summary>
/// An exception that is thrown to indicate that the requested resource
/// was not found.
/// </summary>
public class NotFoundException : Exception
{
    /// <summary>
    /// The controllers turn this into 404 with the message as the body.
    /// </summary>
    public NotFoundException()
    {
    }

    /// <inheritdoc/>
    public NotFoundException(string message) : base(message)
    {
    }

    /// <inheritdoc/>
    public NotFoundException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
