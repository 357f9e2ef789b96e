namespace Keysight.Gateways
{
    /// <summary>
    /// Where a settings store keeps its connections and logs.
    /// </summary>
    public class GatewaySettingsStoreOptions
    {
        /// <summary>
        /// Gets or sets the directory that holds the settings.
        /// </summary>
        public string ConfigurationDirectory { get; set; }

        /// <summary>
        /// Gets the logging options.
        /// </summary>
        public LogOptions LogOptions { get; init; } = new LogOptions();

        /// <summary>
        /// Gets or sets a value indicating whether the store watches its files for changes.
        /// </summary>
        public bool UseWatcher { get; set; } = true;
    }
}
