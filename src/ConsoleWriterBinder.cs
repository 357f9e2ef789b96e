using System;
using System.CommandLine;
using System.CommandLine.Binding;

namespace Keysight.Gateways
{
    /// <summary>
    /// Binds options to an instance of <see cref="ConsoleWriter"/>.
    /// </summary>
    public class ConsoleWriterBinder : BinderBase<ConsoleWriter>
    {
        /// <summary>
        /// Only the style option decides which writer is created; the verbose option is stored but
        /// not read while binding.
        /// </summary>
        private readonly Option<ConsoleWriteStyle> styleOption;
        private readonly Option verboseOption;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleWriterBinder"/> class.
        /// </summary>
        /// <param name="styleOption">
        /// The style which should be used for writing to the console.
        /// </param>
        /// <param name="verboseOption">
        /// When set, the output is verbose.
        /// </param>
        public ConsoleWriterBinder(Option<ConsoleWriteStyle> styleOption, Option verboseOption)
        {
            this.styleOption = styleOption ?? throw new ArgumentNullException(nameof(styleOption));
            this.verboseOption = verboseOption ?? throw new ArgumentNullException(nameof(verboseOption));
        }

        /// <summary>
        /// Binds all command line arguments to an instance of <see cref="ConsoleWriter"/>.
        /// </summary>
        /// <param name="bindingContext">
        /// The binding context.
        /// </param>
        /// <returns>
        /// An instance of <see cref="ConsoleWriter"/>.
        /// </returns>
        protected override ConsoleWriter GetBoundValue(BindingContext bindingContext)
        {
            _ = bindingContext ?? throw new ArgumentNullException(nameof(bindingContext));

            // Yaml must be chosen explicitly; any other style value, including the default, yields
            // the JSON writer.
            if (bindingContext.ParseResult.GetValueForOption(this.styleOption) == ConsoleWriteStyle.Yaml)
            {
                return new YamlConsoleWriter(bindingContext.Console);
            }

            return new JsonConsoleWriter(bindingContext.Console);
        }
    }
}
