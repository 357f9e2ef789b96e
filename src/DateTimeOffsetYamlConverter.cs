using System;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Keysight.Gateways
{
    /// <summary>
    /// YAML converter for <see cref="DateTimeOffset"/>.
    /// </summary>
    public class DateTimeOffsetYamlConverter : YamlDotNet.Serialization.IYamlTypeConverter
    {
        private readonly string format;

        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimeOffsetYamlConverter"/> class.
        /// </summary>
        /// <param name="format">
        /// The format used when serializing a <see cref="DateTimeOffset"/>.
        /// </param>
        public DateTimeOffsetYamlConverter(string format)
        {
            // The format is not checked here; an invalid format string only fails when a value is
            // written.
            this.format = format;
        }

        /// <inheritdoc/>
        public bool Accepts(Type type)
        {
            return type == typeof(DateTimeOffset);
        }

        /// <inheritdoc/>
        public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
        {
            // This converter only serializes; a YAML deserializer that has it registered will
            // throw on DateTimeOffset fields.
            throw new NotSupportedException("Reading a DateTimeOffset from YAML is not supported.");
        }

        /// <inheritdoc/>
        public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer)
        {
            // With a null emitter the value is silently skipped instead of throwing.
            if (emitter != null)
            {
                // The cast assumes Accepts limited the value to DateTimeOffset; a null or boxed
                // value of another type would throw here.
                emitter.Emit(new Scalar(((DateTimeOffset)value).ToString(this.format)));
            }
        }
    }
}
