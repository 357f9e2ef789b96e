/*
 * Shows a Spectre.Console status line that steps through three phases in a fixed order: Connected,
 * then Stopped, then Disconnected on the shared VncContext. A later phase is displayed only after
 * the earlier tasks finish.
 */
using System.Diagnostics;
using Spectre.Console;

namespace Keysight.Gateways;

public class RunScriptStatusReporter : StatusReporter
{
    public RunScriptStatusReporter(Gateway gateway, GatewayOptions options, VncContext context,
        IAnsiConsole console)
        : base(gateway, options, context, console)
    {
    }

    public override Task StartReporting()
    {
        return Console.Status().StartAsync("Connecting...", async ctx =>
        {
            await this.ShowElapsedTime(ctx, Context.Connected.Task, "Connecting...");
            await this.ShowElapsedTime(ctx, Context.Stopped.Task, "Running...");
            await this.ShowElapsedTime(ctx, Context.Disconnected.Task, "Disconnecting...");
        });
    }

    /// <summary>
    /// On a terminal the status is refreshed about once a second, and the stopwatch restarts for
    /// each phase. After 75 seconds it reads "Running... [00:01:15]", where the doubled brackets
    /// are Spectre escapes for literal brackets. Output that is not a terminal just awaits the
    /// task.
    /// </summary>
    private async Task ShowElapsedTime(StatusContext ctx, Task task, string status)
    {
        ctx.Status(status);

        // Only polls elapsed time if this program is being run from a terminal.
        if (Console.Profile.Out.IsTerminal)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!task.IsCompleted)
            {
                // WhenAny returns on completion or after one second without rethrowing, so a
                // faulted task ends this loop quietly. The non-terminal await rethrows.
                await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(1)));
                ctx.Status($"{status} [[{stopwatch.Elapsed:hh\\:mm\\:ss}]]");
            }
        }
        else
        {
            await task;
        }
    }
}
