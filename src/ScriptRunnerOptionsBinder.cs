using System;
using System.CommandLine;
using System.CommandLine.Binding;

namespace Keysight.Gateways;

/// <summary>
/// Binds the configuration of the <see cref="ScriptRunner"/> to values that can be injected by
/// dependency injection.
/// </summary>
public class ScriptRunnerOptionsBinder : BinderBase<ScriptRunnerOptions>
{
    private readonly Argument<string> scriptArgument;
    private readonly Option<string> resultsOption;
    private readonly Option<string> automationIdOption;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptRunnerOptionsBinder" />
    /// class.
    /// </summary>
    /// <param name="scriptArgument">
    /// The argument used to provide the path to the script file.
    /// </param>
    /// <param name="resultsOption">
    /// The option used to provide the path to the results file.
    /// </param>
    /// <param name="automationIdOption">
    /// The option used to provide the automation identifier.
    /// </param>
    public ScriptRunnerOptionsBinder(
        Argument<string> scriptArgument,
        Option<string> resultsOption,
        Option<string> automationIdOption)
    {
        // The script path comes from a positional argument, while the results file and automation
        // id come from named options.
        this.scriptArgument = scriptArgument ?? throw new ArgumentNullException(nameof(scriptArgument));
        this.resultsOption = resultsOption ?? throw new ArgumentNullException(nameof(resultsOption));
        this.automationIdOption = automationIdOption ?? throw new ArgumentNullException(nameof(automationIdOption));
    }

    /// <inheritdoc />
    protected override ScriptRunnerOptions GetBoundValue(BindingContext bindingContext)
    {
        ArgumentNullException.ThrowIfNull(bindingContext);

        // The results file and automation id are null when their options are left out;
        // ScriptRunner then skips the XML post-processing or the AutomationID property.
        return new ScriptRunnerOptions()
        {
            Script = bindingContext.ParseResult.GetValueForArgument(scriptArgument),
            ResultsFile = bindingContext.ParseResult.GetValueForOption(resultsOption),
            AutomationId = bindingContext.ParseResult.GetValueForOption(automationIdOption),
        };
    }
}
