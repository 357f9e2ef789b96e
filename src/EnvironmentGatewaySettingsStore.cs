/*
 * Maps connection settings to and from EPGW_ environment variables, one variable per public
 * read-write instance property, so a process holds exactly one connection. GetVariables writes the
 * variables, and GetConnection builds a new options object of the requested type and fills each
 * property whose variable is set. Primitives, enums, strings and decimals are stored as
 * invariant-culture text, and all other types as JSON. Saving, updating and deleting throw, and
 * WaitForChanged completes only through cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Keysight.Gateways
{
    /// <summary>
    /// Reads the one connection of this process from EPGW_* environment variables: each property
    /// of the options as EPGW_ followed by its name in upper snake case, nested options as JSON.
    /// </summary>
    public class EnvironmentGatewaySettingsStore : IGatewaySettingsStore
    {
        /// <summary>
        /// The converter makes enums inside nested JSON values read and write as names.
        /// </summary>
        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions()
        {
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly GatewayEnvironmentVariables environmentVariables;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentGatewaySettingsStore"/> class.
        /// </summary>
        public EnvironmentGatewaySettingsStore(GatewaySettingsStoreOptions options)
            : this(options, new GatewayEnvironmentVariables())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentGatewaySettingsStore"/> class.
        /// </summary>
        public EnvironmentGatewaySettingsStore(GatewaySettingsStoreOptions options, GatewayEnvironmentVariables environmentVariables)
        {
            this.GatewaySettingsStoreOptions = options ?? throw new ArgumentNullException(nameof(options));
            this.environmentVariables = environmentVariables ?? throw new ArgumentNullException(nameof(environmentVariables));
        }

        /// <inheritdoc/>
        public GatewaySettingsStoreOptions GatewaySettingsStoreOptions { get; }

        /// <summary>
        /// Returns the variables that describe <paramref name="options"/>.
        /// </summary>
        public static Dictionary<string, string> GetVariables(GatewayConnectionOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);

            var variables = new Dictionary<string, string>();

            // The properties come from the runtime type, so a subclass's own settings, such as
            // DaiOptions, are included.
            foreach (var property in GetProperties(options.GetType()))
            {
                var value = property.GetValue(options);

                // Null properties produce no variable, so reading the variables back leaves those
                // properties at their defaults.
                if (value is not null)
                {
                    // For example, a ConnectDelay of 5 becomes EPGW_CONNECT_DELAY=5, and a
                    // DaiOptions object becomes EPGW_DAI_OPTIONS holding a JSON object. A true
                    // bool is written "True", which ChangeType reads back.
                    variables[GetVariableName(property)] = IsPlain(property.PropertyType)
                        ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!
                        : JsonSerializer.Serialize(value, property.PropertyType, SerializerOptions);
                }
            }

            return variables;
        }

        /// <inheritdoc/>
        public string GetGatewayName(string connectionName) => this.environmentVariables.GetValue("EPGW_GATEWAY_NAME");

        /// <inheritdoc/>
        public GatewayConnectionOptions GetConnection(string connectionName, Type optionsType, bool shouldGetCredential)
        {
            ArgumentNullException.ThrowIfNull(optionsType);

            // The type needs a public parameterless constructor and must derive from
            // GatewayConnectionOptions, or this line throws.
            var options = (GatewayConnectionOptions)Activator.CreateInstance(optionsType)!;

            foreach (var property in GetProperties(optionsType))
            {
                var value = this.environmentVariables.GetValue(GetVariableName(property));
                // Unwrapping Nullable lets an int? property be parsed as int.
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

                if (value is not null)
                {
                    // Enum.Parse is case-sensitive and also accepts a number. Text that does not
                    // fit the plain type, such as "abc" for an int, makes ChangeType throw
                    // FormatException.
                    property.SetValue(
                        options,
                        type.IsEnum ? Enum.Parse(type, value)
                        : IsPlain(type) ? Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture)
                        : JsonSerializer.Deserialize(value, property.PropertyType, SerializerOptions));
                }
            }

            return options;
        }

        /// <inheritdoc/>
        public IList<string> ListConnections()
        {
            var name = this.environmentVariables.GetValue("EPGW_CONNECTION_NAME");
            // When EPGW_CONNECTION_NAME is unset, no connection is listed.
            return name is null ? new List<string>() : new List<string>() { name };
        }

        /// <inheritdoc/>
        public Task WaitForChanged(CancellationToken cancellationToken) => Task.Delay(Timeout.Infinite, cancellationToken);

        /// <inheritdoc/>
        public LogOptions GetLogOptions(string connectionName) => this.GatewaySettingsStoreOptions.LogOptions;

        /// <inheritdoc/>
        public void SaveConnection(GatewayConnectionOptions options) => throw new NotSupportedException("Connections given by environment variables cannot be changed.");

        /// <inheritdoc/>
        public void UpdateConnection(GatewayConnectionOptions options) => throw new NotSupportedException("Connections given by environment variables cannot be changed.");

        /// <inheritdoc/>
        public void DeleteConnection(string connectionName) => throw new NotSupportedException("Connections given by environment variables cannot be changed.");

        private static IEnumerable<PropertyInfo> GetProperties(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);

        /// <summary>
        /// For example, ConnectionDisplayName maps to EPGW_CONNECTION_DISPLAY_NAME.
        /// </summary>
        private static string GetVariableName(PropertyInfo property) => "EPGW_" + JsonNamingPolicy.SnakeCaseUpper.ConvertName(property.Name);

        private static bool IsPlain(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            // Types such as Guid or DateTime are not primitive, so they are written as JSON
            // strings with their quotes.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
        }
    }
}
