/*
 * Builds a ScrCpyOptions from a parsed command line by reading five System.CommandLine options
 * that the caller creates and passes in. The binder keeps those Option objects so GetBoundValue
 * can look up each parsed value in the ParseResult and copy it into the matching property.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using Kaponata.Android.ScrCpy;

namespace Keysight.Gateways
{
    public class ScrCpyOptionsBinder : BinderBase<ScrCpyOptions>
    {
        private readonly Option<string> encoderNameOption;
        private readonly Option<int> maxFpsOption;
        private readonly Option<int> bitRateOption;
        private readonly Option<int> maxSizeOption;
        private readonly Option<bool> stayAwakeOption;

        /// <summary>
        /// Values are later fetched using these exact option objects, so they must be the instances
        /// added to the command; any null argument throws ArgumentNullException.
        /// </summary>
        public ScrCpyOptionsBinder(
            Option<string> encoderNameOption,
            Option<int> maxFpsOption,
            Option<int> bitRateOption,
            Option<int> maxSizeOption,
            Option<bool> stayAwakeOption)
        {
            this.encoderNameOption = encoderNameOption ?? throw new ArgumentNullException(nameof(encoderNameOption));
            this.maxFpsOption = maxFpsOption ?? throw new ArgumentNullException(nameof(maxFpsOption));
            this.bitRateOption = bitRateOption ?? throw new ArgumentNullException(nameof(bitRateOption));
            this.maxSizeOption = maxSizeOption ?? throw new ArgumentNullException(nameof(maxSizeOption));
            this.stayAwakeOption = stayAwakeOption ?? throw new ArgumentNullException(nameof(stayAwakeOption));
        }

        /// <summary>
        /// An option missing from the command line yields its default value, such as 0 for int or
        /// false for bool, unless that option sets its own default.
        /// </summary>
        protected override ScrCpyOptions GetBoundValue(BindingContext bindingContext)
        {
            _ = bindingContext ?? throw new ArgumentNullException(nameof(bindingContext));

            return new ScrCpyOptions()
            {
                MaxFps = bindingContext.ParseResult.GetValueForOption(this.maxFpsOption),
                BitRate = bindingContext.ParseResult.GetValueForOption(this.bitRateOption),
                MaxSize = bindingContext.ParseResult.GetValueForOption(this.maxSizeOption),
                StayAwake = bindingContext.ParseResult.GetValueForOption(this.stayAwakeOption),
                EncoderName = bindingContext.ParseResult.GetValueForOption(this.encoderNameOption),
            };
        }
    }
}
