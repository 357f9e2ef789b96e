/*
 * Writes each message to the console as YAML with camel-case keys. DateTimeOffset values are
 * formatted by DateTimeOffsetYamlConverter using the "o" format string.
 */
using System.CommandLine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Keysight.Gateways
{
    /// <summary>
    /// Formats messages in YAML format its console output.
    /// </summary>
    public class YamlConsoleWriter : ConsoleWriter
    {
        private readonly ISerializer serializer;

        public YamlConsoleWriter(IConsole console)
            : base(console)
        {
            // The serializer is built once per writer and reused for every message written.
            this.serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .WithTypeConverter(new DateTimeOffsetYamlConverter("o"))
                .Build();
        }

        public override void Write<T>(T message)
        {
            this.Console.WriteLine(this.serializer.Serialize(message));
        }
    }
}
