using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.SauceLabs
{
    /// <summary>
    /// A client of the Sauce Labs REST API.
    /// </summary>
    public class SauceApiClient
    {
        /// <summary>
        /// Gets the data centers the client knows.
        /// </summary>
        public static IReadOnlyList<string> KnownDataCenters { get; } = ["us-west-1", "us-east-4", "eu-central-1"];

        public virtual Task<SauceItemsResponse?> ListAppsFromStorage(string? appName, CancellationToken cancellationToken) => throw new NotImplementedException();

        public virtual Task RemoveFromAppStorage(string appId, CancellationToken cancellationToken) => throw new NotImplementedException();

        public virtual Task UploadToAppStorage(MultipartFormDataContent form, CancellationToken cancellationToken) => throw new NotImplementedException();

        public virtual Task WaitForDeviceStatus(string deviceId, Func<DeviceStatus, bool> callback, TimeSpan interval, CancellationToken cancellationToken) => throw new NotImplementedException();
    }

    /// <summary>
    /// A client of the WebDriver endpoint of a Sauce Labs session.
    /// </summary>
    public class SauceOnDemandClient
    {
        public virtual string SessionId => throw new NotImplementedException();

        public virtual Task SetGeolocation(string sessionId, GeoLocation location, CancellationToken cancellationToken) => throw new NotImplementedException();
    }

    /// <summary>
    /// The states of a Sauce Labs device.
    /// </summary>
    public enum DeviceState
    {
        Available,
        InUse,
        Cleaning,
        Maintenance,
        Rebooting,
        Offline,
    }

    /// <summary>
    /// The status of a Sauce Labs device.
    /// </summary>
    public class DeviceStatus
    {
        public string Descriptor { get; set; }

        public DeviceState State { get; set; }
    }

    /// <summary>
    /// A location of a device.
    /// </summary>
    public class GeoLocation
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Altitude { get; set; }
    }

    /// <summary>
    /// A page of apps in the Sauce Labs app storage.
    /// </summary>
    public class SauceItemsResponse
    {
        public List<SauceStorageItem> Items { get; set; } = new List<SauceStorageItem>();
    }

    /// <summary>
    /// An app in the Sauce Labs app storage.
    /// </summary>
    public class SauceStorageItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
