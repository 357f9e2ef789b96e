using System;
using System.Threading;
using System.Threading.Tasks;
using Keysight.Gateways.WebDriver;
using Keysight.SauceLabs;

namespace Keysight.Gateways;

/// <summary>
/// Implements calls to various SauceLabs APIs.
/// </summary>
public class SauceLabsCommands
{
    /// <summary>
    /// Waits for a device to become available for use.
    /// </summary>
    /// <param name="deviceId">
    /// The id of the device.
    /// </param>
    /// <param name="consoleWriter">
    /// A <see cref="ConsoleWriter" /> instance.
    /// </param>
    /// <param name="sauceApiClient">
    /// A <see cref="SauceApiClient" /> instance.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken" /> that can be used to cancel the request.
    /// </param>
    /// <returns>
    /// A task that represents the operation.
    /// </returns>
    public virtual async Task WaitForDevice(
        string deviceId,
        ConsoleWriter consoleWriter, 
        SauceApiClient sauceApiClient,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(deviceId);
        ArgumentNullException.ThrowIfNull(consoleWriter);
        ArgumentNullException.ThrowIfNull(sauceApiClient);

        // The callback runs on every status poll, one second apart, and polling stops only once it
        // returns true, so the wait lasts until the device reports Available or the token is
        // cancelled.
        await sauceApiClient.WaitForDeviceStatus(
            deviceId,
            deviceStatus =>
            {
                // A progress message is written on every poll, including the last one that reports
                // the device as available.
                string message = deviceStatus.State == DeviceState.Available
                    ? $"Device {deviceId} is available"
                    : $"Device {deviceId} is in state {deviceStatus.State}. Waiting for device to be ready.";

                consoleWriter.Write(new WaitForDeviceProgressMessage()
                {
                    Status = EpgwConnectStatus.Processing,
                    DeviceState = deviceStatus.State,
                    Message = message,
                    MessageType = EpgwMessageType.Info,
                });

                return deviceStatus.State == DeviceState.Available;
            },
            TimeSpan.FromSeconds(1),
            cancellationToken);
    }

    /// <summary>
    /// Sets the location of a device.
    /// </summary>
    /// <param name="latitude">
    /// The latitude.
    /// </param>
    /// <param name="longitude">
    /// The longitude.
    /// </param>
    /// <param name="altitude">
    /// The altitude.
    /// </param>
    /// <param name="consoleWriter">
    /// A <see cref="ConsoleWriter" /> instance.
    /// </param>
    /// <param name="sauceOnDemandClient">
    /// A <see cref="SauceOnDemandClient" /> instance.
    /// </param>
    /// <param name="cancellationToken">
    /// A <see cref="CancellationToken" /> that can be used to cancel the request.
    /// </param>
    /// <returns>
    /// A task that represents the operation.
    /// </returns>
    public virtual async Task SetLocation(
        double latitude,
        double longitude,
        int altitude,
        ConsoleWriter consoleWriter,
        SauceOnDemandClient sauceOnDemandClient,
        CancellationToken cancellationToken)
    {
        // Latitude and longitude are doubles, a value type, so these checks never throw.
        ArgumentNullException.ThrowIfNull(latitude);
        ArgumentNullException.ThrowIfNull(longitude);
        ArgumentNullException.ThrowIfNull(consoleWriter);
        ArgumentNullException.ThrowIfNull(sauceOnDemandClient);

        consoleWriter.Write(new EpgwInfoMessage());

        var geoLocation = new GeoLocation()
        {
            Latitude = latitude,
            Longitude = longitude,
        };

        // Altitude is only sent when positive; zero or a negative value leaves it unset, although
        // the messages still show it.
        if (altitude > 0)
        {
            geoLocation.Altitude = altitude;
        }

        consoleWriter.Write(new EpgwProgressMessage()
        {
            Status = EpgwConnectStatus.Processing,
            Message = $"Setting sauce device location to latitude={latitude} longitude={longitude} altitude={altitude}",
            MessageType = EpgwMessageType.Info,
        });

        // A failed geolocation call is reported as an error but not rethrown, and the Ready message
        // below is then not written.
        try
        {
            await sauceOnDemandClient.SetGeolocation(sauceOnDemandClient.SessionId, geoLocation, cancellationToken);
        }
        catch (Exception e)
        {
            consoleWriter.Write(new EpgwProgressMessage()
            {
                Status = EpgwConnectStatus.Error,
                Message = $"Setting sauce device location failed: " + e.Message,
                MessageType = EpgwMessageType.Info,
            });
            return;
        }

        consoleWriter.Write(new EpgwProgressMessage()
        {
            Status = EpgwConnectStatus.Ready,
            Message = $"Sauce device location is set to latitude={latitude} longitude={longitude} altitude={altitude}",
            MessageType = EpgwMessageType.Info,
        });
    }
}
