using System.Text.Json.Serialization;
using Keysight.Gateways;

namespace Keysight.Gateways
{
    /// <summary>
    /// Encapsulates information about the <c>epgw.exe</c> tool.
    /// </summary>
    public class EpgwInfoMessage : EpgwMessage
    {
        /// <inheritdoc/>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public override EpgwMessageType MessageType { get; set; } = EpgwMessageType.Info;

        /// <summary>
        /// Gets the version of the <c>epgw.exe</c> tool.
        /// </summary>
        public string Version { get; } = ThisAssembly.NuGetPackageVersion;
    }
}
