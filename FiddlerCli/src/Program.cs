/*
 * Runs one CLI command through QuickExecClient, then writes its stdout and stderr and returns its
 * exit code. Ctrl+C cancels the shared token rather than ending the process.
 */
using System.Threading;
using FiddlerEverywhere.Cli;

return await RunAsync(args);

static async Task<int> RunAsync(string[] args)
{
    using var cancellation = new CancellationTokenSource();
    Console.CancelKeyPress += (_, eventArgs) =>
    {
        // Setting Cancel keeps the process running so the client can see the cancellation and
        // still produce a result.
        eventArgs.Cancel = true;
        cancellation.Cancel();
    };

    // Telemetry is on when stderr is not redirected, or on Windows when WT_SESSION is set and
    // non-empty.
    var telemetryEnabled = !Console.IsErrorRedirected ||
        (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WT_SESSION")));
    var client = new QuickExecClient(new CliEnvironment(), new IpcHttpTransport(), telemetryEnabled);
    var result = await client.ExecuteAsync(args, cancellation.Token);
    await Console.Out.WriteAsync(result.Stdout);
    await Console.Error.WriteAsync(result.Stderr);

    return result.ExitCode;
}
