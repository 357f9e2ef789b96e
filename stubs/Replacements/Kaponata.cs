// Stand-in for the Kaponata libraries (Android, multimedia and iOS device support), which no
// registry serves: the option types and service registrations the gateway program calls.
using Claunia.PropertyList;
using Microsoft.Extensions.DependencyInjection;

namespace Kaponata.Android.ScrCpy
{
    /// <summary>
    /// Options of the scrcpy screen stream of an Android device.
    /// </summary>
    public class ScrCpyOptions
    {
        public int MaxFps { get; set; }

        public int BitRate { get; set; }

        public int MaxSize { get; set; }

        public bool StayAwake { get; set; }

        public string EncoderName { get; set; }

        public string VideoCodecOptions { get; set; }

        public int? DisplayId { get; set; }
    }
}

namespace Kaponata.Multimedia.FFmpeg
{
    /// <summary>
    /// Options of the H.264 decoder.
    /// </summary>
    public class H264DecoderOptions
    {
        public bool DetectColorSpace { get; set; }
    }
}

namespace Kaponata.iOS
{
    /// <summary>
    /// Typed reads of property list dictionaries.
    /// </summary>
    public static class NSDictionaryExtensions
    {
        /// <summary>
        /// Returns the string stored under <paramref name="key"/>, or null.
        /// </summary>
        public static string? GetString(this NSDictionary dictionary, string key)
        {
            ArgumentNullException.ThrowIfNull(dictionary);
            return dictionary.TryGetValue(key, out var value) && value is NSString text ? text.Content : null;
        }

        /// <summary>
        /// Returns the boolean stored under <paramref name="key"/>, or <paramref name="defaultValue"/>.
        /// </summary>
        public static bool GetBoolean(this NSDictionary dictionary, string key, bool defaultValue)
        {
            ArgumentNullException.ThrowIfNull(dictionary);

            return dictionary.TryGetValue(key, out var value) switch
            {
                false => defaultValue,
                _ when value is NSNumber number => number.ToBool(),
                _ when value is NSString text => bool.TryParse(text.Content, out var result) ? result : text.Content == "1" || string.Equals(text.Content, "YES", StringComparison.OrdinalIgnoreCase),
                _ => defaultValue,
            };
        }
    }
}

namespace Kaponata.iOS.InstallationProxy
{
    /// <summary>
    /// The kinds of installed application.
    /// </summary>
    public enum InstalledApplicationType
    {
        User,
        System,
        Any,
    }
}

namespace Kaponata.iOS.DependencyInjection
{
    /// <summary>
    /// The services that talk to iOS devices.
    /// </summary>
    public class DeviceServiceProvider(IServiceProvider services) : IServiceProvider, IDisposable
    {
        /// <inheritdoc/>
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        /// <inheritdoc/>
        public void Dispose() => (services as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Registers the iOS device services.
    /// </summary>
    public static class AppleServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the iOS device services.
        /// </summary>
        public static IServiceCollection AddAppleServices(this IServiceCollection services)
        {
            services.AddSingleton(_ => new AppleDevices.MuxerClient());
            services.AddSingleton<AppleDevices.DeviceConnector>();
            services.AddSingleton<AppleDevices.InstallationProxy>();
            services.AddSingleton<AppleDevices.AfcClient>();
            services.AddSingleton<AppleDevices.DeveloperModeService>();
            services.AddSingleton<AppleDevices.ImageMounter>();
            return services;
        }
    }
}
