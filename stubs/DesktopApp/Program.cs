// Stand-in for the desktop app, which these machines lack: it answers the CLI's broker requests on
// a Unix domain socket and captures no traffic.
using System.Text.Json;
using Fiddler.QuickExec.Contracts;

// Serves POST /exec on a Unix socket under ~/.fiddler, then writes the instance and config files
// the CLI reads. Telemetry is always acknowledged. Other requests get NotReady or SignInRequired
// until DESKTOP_APP_SIGN_IN_SECONDS elapse. After that, only a two-argument dump is handled, and
// it writes an empty session list.
var fiddler = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fiddler");
var socket = Path.Combine(fiddler, "fiddler-cli.sock");
Directory.CreateDirectory(fiddler);
File.Delete(socket);
var signedInAt = DateTime.UtcNow.AddSeconds(int.Parse(Environment.GetEnvironmentVariable("DESKTOP_APP_SIGN_IN_SECONDS") ?? "0"));

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenUnixSocket(socket));
var app = builder.Build();
app.MapPost("/exec", (QuickExecCommandRequest request) =>
{
    var result = Execute(request);
    // The CLI requires exitCode, which the broker contract leaves to the transport.
    var reply = JsonSerializer.SerializeToNode(result, JsonSerializerOptions.Web)!;
    reply["exitCode"] = result.Success ? 0 : 1;
    return Results.Json(reply);
});
await app.StartAsync();

// Written only once the socket listens, so the CLI never finds a descriptor it cannot reach.
File.WriteAllText(Path.Combine(fiddler, "fiddler-cli-instance.json"), JsonSerializer.Serialize(new { protocolVersion = 1, brokerEndpoint = socket, productVersion = "0.0.0-stand-in", pid = Environment.ProcessId }));
File.WriteAllText(Path.Combine(fiddler, "cli-config.json"), JsonSerializer.Serialize(new { appPath = Environment.ProcessPath }));
await app.WaitForShutdownAsync();

QuickExecCommandResult Execute(QuickExecCommandRequest request)
{
    if (request.TelemetryOnly is { } telemetry)
    {
        Console.WriteLine($"telemetry: {telemetry.CommandName} {telemetry.Outcome} {telemetry.ErrorCode}");
        return QuickExecCommandResult.Ok();
    }
    if (DateTime.UtcNow < signedInAt)
    {
        if (!request.SignInWaitExpired)
            return QuickExecCommandResult.Fail(QuickExecErrorCodes.NotReady, "Waiting for the user to sign in.");
        var failure = QuickExecCommandResult.Fail(QuickExecErrorCodes.SignInRequired, "Sign in to the desktop app to use the CLI.");
        failure.RemediationText = "Open the desktop app and sign in.";
        failure.RemediationUrl = "fiddlerapp://sign-in";
        return failure;
    }
    if (request.Args is [var command, var path] && command.Equals("dump", StringComparison.OrdinalIgnoreCase))
    {
        try
        {
            File.WriteAllText(path, "{\"sessions\":[]}\n");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return QuickExecCommandResult.Unhandled(QuickExecErrorCodes.OperationFailed, exception.Message);
        }
        return QuickExecCommandResult.Ok($"Dumped 0 sessions to {path}.", new() { ["path"] = path });
    }
    return QuickExecCommandResult.Unhandled();
}
