using System;
using System.CommandLine;
using System.CommandLine.Binding;
using Kaponata.TurboJpeg;
using Keysight.Gateways.Screenshot;

namespace Keysight.Gateways;

/// <summary>
/// Binds the configuration of a screenshot gateway to values that can be injected by
/// dependency injection.
/// </summary>
public class ScreenshotOptionsBinder : GatewayConnectionOptionsBinder<ScreenshotOptions>
{
    private readonly Option<string> screenshotPathOption;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScreenshotOptionsBinder" />
    /// class.
    /// </summary>
    /// <param name="connectionNameOption">
    /// Te name of the connection configuration used.
    /// </param>
    /// <param name="subsamplingOption">
    /// The JPEG subsampling mode used by Eggplant Functional to reduce the bandwidth of the
    /// the connection.
    /// </param>
    /// <param name="screenshotPathOption">
    /// The path to the screenshot file.
    /// </param>
    public ScreenshotOptionsBinder(
        Option<string> connectionNameOption, 
        Option<TJSubsamplingOption> subsamplingOption,
        Option<string> screenshotPathOption)
        : base("screenshot", connectionNameOption, subsamplingOption)
    {
        // Only the screenshot path is specific to this gateway; the name and subsampling options
        // go to the base class.
        this.screenshotPathOption = screenshotPathOption ?? throw new ArgumentNullException(nameof(screenshotPathOption));
    }

    /// <inheritdoc />
    protected override ScreenshotOptions GetBoundValue(BindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        var options = new ScreenshotOptions()
        {
            ScreenshotPath = bindingContext.ParseResult.GetValueForOption(this.screenshotPathOption),
        };

        // The shared connection settings are filled in after the screenshot path is set.
        this.InitializeConnectionOptions(bindingContext, options);

        return options;
    }
}
