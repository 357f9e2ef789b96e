using System;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace Keysight.Gateways;

/// <summary>
/// Implements the logic for the script-runner command.
/// </summary>
public class ScriptRunner
{
    private readonly ILogger<ScriptRunner> logger;
    private readonly IAnsiConsole console;
    private readonly IFileSystem fileSystem;
    private readonly GatewayOptions options;
    private readonly Gateway? gateway;
    private readonly VncContext context;
    private readonly EggplantEnvironment environment;

    /// <summary>
    /// Path of the runscript log file, taken from the most recent watcher event; it stays null if
    /// no log file changed during the run.
    /// </summary>
    private string? testLogFile;
    /// <summary>
    /// Characters of the log already shown, so each refresh prints only the text added since the
    /// last one.
    /// </summary>
    private int logLength;
    /// <summary>
    /// Lets one refresh of the log run at a time.
    /// </summary>
    private readonly object logLock = new();

    /// <summary>
    /// Gets or sets a delegate that can be used to start the runscript process. By default, this
    /// is the value of <see cref="EpgwProcess.Start(ProcessStartInfo)" />, but it can
    /// be overridden in unit tests.
    /// </summary>
    public Func<ProcessStartInfo, EpgwProcess?> StartProcess { get; set; } = EpgwProcess.Start;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScriptRunner"/> class.
    /// </summary>
    /// <param name="console">
    /// Provides access to a console UI.
    /// </param>
    /// <param name="fileSystem">
    /// Provides access to the filesystem.
    /// </param>
    /// <param name="context">
    /// Provides access to the current connection state.
    /// </param>
    /// <param name="gateway">
    /// Describes the type of gateway used.
    /// </param>
    /// <param name="options">
    /// Describes the connection settings of the gateway.
    /// </param>
    /// <param name="environment">
    /// Describes the environment on which the gateway and runscript are running.
    /// </param>
    /// <param name="logger">
    /// The logger used by this console application.
    /// </param>
    public ScriptRunner(
        IAnsiConsole console,
        IFileSystem fileSystem,
        VncContext context,
        Gateway gateway,
        GatewayOptions options,
        EggplantEnvironment environment,
        ILogger<ScriptRunner> logger)
    {
        this.console = console ?? throw new ArgumentNullException(nameof(console));
        this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        this.options = options ?? throw new ArgumentNullException(nameof(options));
        this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Runs the specified script.
    /// </summary>
    /// <param name="options">
    /// Describes the options for the script.
    /// </param>
    /// <param name="cancellationToken">
    /// Can be used to cancel the script.
    /// </param>
    /// <returns>
    /// The return code of the runscript process. By convention, a return code of 0 means
    /// success.
    /// </returns>
    public async Task<int> Run(ScriptRunnerOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Script);

        string script = this.fileSystem.Path.GetFullPath(options.Script);

        if (!this.fileSystem.File.Exists(script))
        {
            this.console.MarkupLine("[red]Could not open script '" + Markup.Escape(script) + "'[/]");
            return -1;
        }

        // The runscript is started only after the VNC connection is up, because the script
        // connects to it through the local endpoint.
        await this.context.Connected.Task;

        var startInfo = this.environment.GetRunscript();

        startInfo.RedirectStandardError = true;
        startInfo.RedirectStandardOutput = true;

        // A missing or zero port would give the runscript an unusable address, so startup stops
        // here.
        if (this.options.VncEndpoint is null ||
            this.options.VncEndpoint.Port is null ||
            this.options.VncEndpoint.Port == 0)
        {
            throw new InvalidOperationException(
                "This script runner does not have a fully configured port number for the VNC server!");
        }

        startInfo.ArgumentList.Add(script);
        startInfo.ArgumentList.Add("-host");
        startInfo.ArgumentList.Add("127.0.0.1");
        startInfo.ArgumentList.Add("-port");
        startInfo.ArgumentList.Add($"{this.options.VncEndpoint?.Port}");
        startInfo.ArgumentList.Add("-type");
        startInfo.ArgumentList.Add("vnc");

        var scriptDir = this.fileSystem.Path.GetDirectoryName(script);
        var scriptName = this.fileSystem.Path.GetFileNameWithoutExtension(script);
        // Results go to ../Results/<script name> relative to the script's folder; for
        // /s/Tests/a.script this is /s/Results/a. The directory is created before the watcher is
        // attached to it.
        var outputDir = this.fileSystem.Path.Combine(scriptDir, "..", "Results", scriptName);

        this.fileSystem.Directory.CreateDirectory(outputDir);

        var process = StartProcess(startInfo);

        if (process is null)
        {
            this.console.MarkupLine("[red]Failed to start runscript[/]");
            return -1;
        }

        // The watcher only picks up LogFile.txt in any subfolder; each change re-reads the log and
        // shows the new lines.
        var watcher = this.fileSystem.FileSystemWatcher.New(outputDir);
        watcher.IncludeSubdirectories = true;
        watcher.EnableRaisingEvents = true;
        watcher.Filter = "LogFile.txt";
        watcher.Changed += this.Watcher_Changed;
        watcher.Created += (s, e) =>
        {
            this.logger.LogInformation("Created: " + e.FullPath);
        };

        // Both output streams are drained at the same time so the process cannot stall on a full
        // pipe buffer.
        var standardOutputTask = this.ReadProcessOutput(process.StandardOutput);
        var standardErrorTask = this.ReadProcessOutput(process.StandardError);

        // A cancelled run kills the runscript, so that its output ends and the wait below returns.
        using var killOnCancel = cancellationToken.Register(() => process.Kill(true));
        try
        {
            await Task.WhenAll(
                standardOutputTask,
                standardErrorTask,
                process.WaitForExitAsync(cancellationToken));
        }
        finally
        {
            watcher.Dispose();
        }

        this.logger.LogInformation($"The runscript process exited with exit code {process.ExitCode}");

        // The results are only post-processed when a results file was requested and a log file was
        // seen; the XML file is expected next to the log with the same name and an .xml extension.
        if (options.ResultsFile != null && this.fileSystem.File.Exists(this.testLogFile))
        {
            // Copy the xml test results file from Eggplant
            this.fileSystem.File.Copy(Path.ChangeExtension(this.testLogFile, ".xml"), options.ResultsFile, true);
            var document = new XmlDocument();
            using (var fileStream = this.fileSystem.FileStream.New(options.ResultsFile, FileMode.Open))
            {
                document.Load(fileStream);
            }

            // get the property node from Test Result XML

            var propertiesNode = document.SelectSingleNode("/testsuites/testsuite/properties");
            CreatePropertyNode(propertiesNode, "EPBuild", this.environment.EggplantBuild);
            CreatePropertyNode(propertiesNode, "EPVersion", this.environment.EggplantVersion);
            CreatePropertyNode(propertiesNode, "EPGatewayVersion", ThisAssembly.NuGetPackageVersion);
            CreatePropertyNode(propertiesNode, "EPGateway", gateway.ShortName);
            CreatePropertyNode(propertiesNode, "OS", environment.OSDescription);
            CreatePropertyNode(propertiesNode, "OSFamily", environment.OSFamily);
            CreatePropertyNode(propertiesNode, "Arch", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());
            // if automation id is not passed, does not add to xml

            if(options.AutomationId != null)
            {
                CreatePropertyNode(propertiesNode, "AutomationID", options.AutomationId);
            }

            // Copy global logfile
            var testCaseNode = document.SelectSingleNode("/testsuites/testsuite/testcase");

            // Add a system-out node to the test case holding the test log data

            var systemOut = testCaseNode.AppendChild(document.CreateElement("system-out"));
            systemOut.InnerText = this.fileSystem.File.ReadAllText(testLogFile);

            // Add a properties node to the test case and list the screenshots in it
            var dir = this.fileSystem.Directory.GetParent(testLogFile);
            var testCasePropertiesNode = testCaseNode.AppendChild(document.CreateElement("properties"));

            var ciProject = Environment.GetEnvironmentVariable("CI_PROJECT_DIR");

            foreach (var file in dir.GetFiles("*.png"))
            {
                CreatePropertyNode(testCasePropertiesNode, "testrail_attachment", file.FullName);
                // When a screenshot lies under the CI project folder, an attachment marker with
                // its relative path is put in front of the test output.
                if (ciProject != null && file.FullName.StartsWith(ciProject))
                {
                    string fileRelativePath = file.FullName.Substring(ciProject.Length);
                    systemOut.InnerText = "[[ATTACHMENT|" + fileRelativePath + "]]" + systemOut.InnerText;
                }
            }

            using (var fileStream = this.fileSystem.FileStream.New(options.ResultsFile, FileMode.Create, FileAccess.Write))
            {
                document.Save(fileStream);
            }
        }

        // A final refresh shows any log lines written after the last watcher event.
        if (this.testLogFile != null && this.fileSystem.File.Exists(this.testLogFile))
        {
            this.RefreshTestLogOutput();
        }

        return process.ExitCode;
    }

    /// <summary>
    /// Adds a &lt;property name=... value=...&gt; element under the given node.
    /// </summary>
    private void CreatePropertyNode(XmlNode propertiesNode, string name, string value)
    {
        var propertyNode = propertiesNode.AppendChild(propertiesNode.OwnerDocument.CreateElement("property"));
        propertyNode.Attributes.Append(propertiesNode.OwnerDocument.CreateAttribute("name")).Value = name;
        propertyNode.Attributes.Append(propertiesNode.OwnerDocument.CreateAttribute("value")).Value = value;
    }

    /// <summary>
    /// Reads until the end of the stream, which happens when the process closes its output.
    /// </summary>
    private async Task ReadProcessOutput(StreamReader output)
    {
        string line;
        while ((line = await output.ReadLineAsync()) != null)
        {
            this.logger.LogInformation(line);
        }
    }

    /// <summary>
    /// Watcher events arrive on a separate thread and may also overlap with the final refresh in
    /// Run; the refreshes take turns.
    /// </summary>
    private void Watcher_Changed(object sender, FileSystemEventArgs e)
    {
        this.logger.LogInformation("Changed: " + e.FullPath);

        this.testLogFile = e.FullPath;

        // An exception on the watcher's thread would end the process, so it is only logged.
        try
        {
            this.RefreshTestLogOutput();
        }
        catch (Exception ex)
        {
            this.logger.LogWarning(ex, "Could not show the runscript log {Path}.", e.FullPath);
        }
    }

    private void RefreshTestLogOutput()
    {
        // Open log file with file.share.readwrite flag so file is not locked.
        lock (this.logLock)
        using (var stream = this.fileSystem.FileStream.New(
            this.testLogFile!,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite))
        {
            using (var reader = new StreamReader(stream))
            {
                var data = reader.ReadToEnd();
                reader.Close();

                // Only complete lines after the previously shown length are parsed; if the file
                // became shorter than that, the range throws.
                var end = data.LastIndexOf('\n') + 1;
                var dataReader = new StringReader(data[this.logLength..end]);
                string? line;
                while ((line = dataReader.ReadLine()) != null)
                {
                    // messages we're interested in look like this:
                    // 02/13/2024 4:12:56 PM.193	START								IPhone Alarm Undetected_6041fd06-ad96-495c-83c7-7a090690b525
                    var parts = line.Split('\t');
                    // Lines need at least four tab-separated fields; other lines are logged as
                    // warnings and skipped.
                    if (parts.Length < 4)
                    {
                        this.logger.LogWarning("Unable to process runscript log output: '" + line + "'");
                        continue;
                    }

                    var date = parts[0];
                    var action = parts[1];
                    var message = parts[2];
                    var annotation = parts[3];

                    // Failures and exceptions show the annotation; other actions show the message,
                    // or the annotation when the message is empty.
                    var reporterOutput = action switch
                    {
                        "Exception" or "FAILURE" => annotation,
                        _ when !string.IsNullOrEmpty(message) => message,
                        _ => annotation
                    };

                    // Truncate lines in an attempt to prevent wrapping in the dashboard
                    reporterOutput = reporterOutput[..Math.Min(reporterOutput.Length, this.console.Profile.Width - 16)];

                    var foreground = action switch
                    {
                        "START" => "white",
                        "EndTestCase" => "white",
                        "SUCCESS" => "lime",
                        "LogWarning" => "yellow",
                        "Exception" => "red",
                        "FAILURE" => "red",
                        _ => "silver",
                    };

                    // Write the reporter lines so users have some idea of how the script is progressing.

                    this.console.MarkupLine($"[{foreground}]{Markup.Escape(action),-15} {Markup.Escape(reporterOutput)}[/]");
                }

                // The text up to the end of the last complete line is recorded, so a partly
                // written last line is shown whole on a later refresh.
                this.logLength = end;

                this.logger.LogInformation($"Processed {this.logLength} bytes of log data.");
            }
        }
    }
}
