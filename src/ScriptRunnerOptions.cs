namespace Keysight.Gateways;

/// <summary>
/// Represents options to configure the <see cref="ScriptRunner"/>.
/// </summary>
public record ScriptRunnerOptions
{
    /// <summary>
    /// Gets or sets the path to the script to run.
    /// </summary>
    public string? Script { get; set; }

    /// <summary>
    /// Gets or sets the path to the results file.
    /// </summary>
    public string? ResultsFile { get; set; }

    /// <summary>
    /// Gets or sets the automation identifier for TestRail.
    /// </summary>
    public string? AutomationId { get; set; }
}
