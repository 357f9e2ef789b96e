namespace Keysight.Gateways.Service;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Claunia.PropertyList;
using Kaponata.iOS;
using Microsoft.Extensions.Logging;

/// <summary>
/// A connection entry of the Eggplant Studio defaults file. The entry holds <c>connectionID</c>,
/// <c>gateway</c> (the gateway short name) and <c>name</c> (the display name), and the other gateway
/// options under their camelCase property names, nested objects as dictionaries. Secrets (properties
/// ending in Password, ClientSecret, ApiKey and Pin) hold the value the <see cref="ICredentialStore"/> returns.
/// </summary>
public class StudioConnection
{
    private const string ConnectionIdKey = "connectionID";
    private const string GatewayKey = "gateway";
    private const string NameKey = "name";

    /// <summary>
    /// The options kept in the keys above, or not at all.
    /// </summary>
    private static readonly string[] OwnKeys = [ConnectionIdKey, GatewayKey, NameKey, "gatewayName", "connectionName", "connectionDisplayName", "isValid"];

    private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly NSDictionary dictionary;
    private readonly ICredentialStore credentialStore;
    private readonly ILogger<StudioConnection> logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="StudioConnection"/> class.
    /// </summary>
    /// <param name="dictionary">The connection entry.</param>
    /// <param name="content">The whole defaults dictionary (not needed by this mapping).</param>
    /// <param name="credentialStore">The store of the passwords, or null if none is available.</param>
    /// <param name="logger">The logger.</param>
    public StudioConnection(NSDictionary dictionary, NSDictionary content, ICredentialStore credentialStore, ILogger<StudioConnection> logger)
    {
        this.dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));
        this.credentialStore = credentialStore;
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets the id (name) of the connection.
    /// </summary>
    public string ConnectionId => this.dictionary.GetString(ConnectionIdKey);

    /// <summary>
    /// Gets the short name of the gateway; entries without one are plain VNC connections made by Studio.
    /// </summary>
    public string GatewayName => this.dictionary.ContainsKey(GatewayKey) ? this.dictionary.GetString(GatewayKey) : "vnc";

    /// <summary>
    /// Returns the options of this connection, typed for its gateway.
    /// </summary>
    /// <param name="shouldGetCredential">Whether to read the secrets from the credential store; if not, they are null.</param>
    public GatewayConnectionOptions GetGatewayConnectionOptions(bool shouldGetCredential)
    {
        var gatewayName = this.GatewayName;
        var json = (JsonObject)ToJson(this.dictionary);
        foreach (var key in OwnKeys)
        {
            json.Remove(key);
        }

        // A plain Studio VNC entry may give host and port rather than an address.
        if (!this.dictionary.ContainsKey(GatewayKey) && json["address"] is null && json["host"] is JsonNode host)
        {
            json["address"] = json["port"] is JsonNode port ? $"{host}:{port}" : host.ToString();
        }

        MapSecrets(json, null, (propertyPath, stored) =>
        {
            if (!shouldGetCredential)
            {
                return null;
            }

            var password = this.credentialStore?.GetPassword(GetCredentialId(this.ConnectionId, propertyPath), stored);
            if (password is null)
            {
                this.logger.LogWarning("The {property} of the connection {connection} could not be read from the credential store.", propertyPath, this.ConnectionId);
            }

            return password;
        });

        var gateway = Program.Gateways.FirstOrDefault(g => string.Equals(g.ShortName, gatewayName, StringComparison.OrdinalIgnoreCase));
        GatewayConnectionOptions options = null;
        if (gateway is null)
        {
            this.logger.LogWarning("The connection {connection} uses the unknown gateway {gateway}.", this.ConnectionId, gatewayName);
        }
        else
        {
            try
            {
                options = (GatewayConnectionOptions)json.Deserialize(gateway.OptionsType, SerializerOptions);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
            {
                this.logger.LogWarning(e, "The options of the connection {connection} could not be read.", this.ConnectionId);
            }
        }

        options ??= new GatewayConnectionOptions() { IsValid = false };
        options.GatewayName = gatewayName;
        options.ConnectionName = this.ConnectionId;
        options.ConnectionDisplayName = this.dictionary.GetString(NameKey) ?? this.ConnectionId;
        return options;
    }

    /// <summary>
    /// Returns the connection entry of <paramref name="options"/>, its secrets saved in <paramref name="credentialStore"/>.
    /// </summary>
    public static NSDictionary FromGatewayConnectionOptions(GatewayConnectionOptions options, ICredentialStore credentialStore)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrEmpty(options.ConnectionName))
        {
            throw new ArgumentException("The connection has no name.", nameof(options));
        }

        var json = JsonSerializer.SerializeToNode(options, options.GetType(), SerializerOptions)!.AsObject();
        foreach (var key in OwnKeys)
        {
            json.Remove(key);
        }

        MapSecrets(json, null, (propertyPath, secret) =>
            (credentialStore ?? throw new InvalidOperationException($"No credential store is available to keep the {propertyPath} of the connection '{options.ConnectionName}'."))
                .SavePassword(GetCredentialId(options.ConnectionName, propertyPath), secret));

        var dictionary = new NSDictionary();
        dictionary.Add(ConnectionIdKey, new NSString(options.ConnectionName));
        if (options.GatewayName is not null)
        {
            dictionary.Add(GatewayKey, new NSString(options.GatewayName));
        }

        dictionary.Add(NameKey, new NSString(options.ConnectionDisplayName ?? options.ConnectionName));
        foreach (var (key, value) in (NSDictionary)ToPlist(json))
        {
            dictionary.Add(key, value);
        }

        return dictionary;
    }

    /// <summary>
    /// Replaces each secret string in <paramref name="json"/>, at any depth, with what <paramref name="map"/> returns for its property path and value.
    /// </summary>
    private static void MapSecrets(JsonObject json, string path, Func<string, string, string> map)
    {
        foreach (var (name, value) in json.ToList())
        {
            var propertyPath = path is null ? name : $"{path}.{name}";
            if (value is JsonObject child)
            {
                MapSecrets(child, propertyPath, map);
            }
            else if (IsSecret(name) && value is JsonValue secret && secret.GetValueKind() == JsonValueKind.String)
            {
                json[name] = map(propertyPath, secret.GetValue<string>());
            }
        }
    }

    private static bool IsSecret(string name) =>
        name.EndsWith("password", StringComparison.OrdinalIgnoreCase)
        || new[] { "clientSecret", "apiKey", "pin" }.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the id of a secret in the credential store: the connection id for its password.
    /// </summary>
    private static string GetCredentialId(string connectionId, string propertyPath) =>
        string.Equals(propertyPath, "password", StringComparison.OrdinalIgnoreCase) ? connectionId : $"{connectionId}/{propertyPath}";

    private static JsonNode ToJson(NSObject value) => value switch
    {
        NSDictionary dictionary => new JsonObject(dictionary.Select(p => KeyValuePair.Create(p.Key, ToJson(p.Value)))),
        NSArray array => new JsonArray(array.Select(ToJson).ToArray()),
        NSString text => JsonValue.Create(text.Content),
        NSNumber number when number.isBoolean() => JsonValue.Create(number.ToBool()),
        NSNumber number when number.isInteger() => JsonValue.Create(number.ToLong()),
        NSNumber number => JsonValue.Create(number.ToDouble()),
        NSDate date => JsonValue.Create(date.Date),
        NSData data => JsonValue.Create(Convert.ToBase64String(data.Bytes)),
        _ => value is null ? null : JsonValue.Create(value.ToString()),
    };

    private static NSObject ToPlist(JsonNode node)
    {
        switch (node)
        {
            case JsonObject json:
                var dictionary = new NSDictionary();
                foreach (var (key, value) in json)
                {
                    // A property list has no null, so null properties are left out.
                    if (value is not null)
                    {
                        dictionary.Add(key, ToPlist(value));
                    }
                }

                return dictionary;

            case JsonArray array:
                return new NSArray(array.Where(v => v is not null).Select(ToPlist).ToArray());

            default:
                var primitive = node.AsValue();
                return primitive.GetValueKind() switch
                {
                    JsonValueKind.True => new NSNumber(true),
                    JsonValueKind.False => new NSNumber(false),
                    JsonValueKind.Number when primitive.TryGetValue<long>(out var integer) => new NSNumber(integer),
                    JsonValueKind.Number => new NSNumber(primitive.GetValue<double>()),
                    _ => new NSString(primitive.ToString()),
                };
        }
    }
}
