/*
 * Unit tests for QuickExecClient, TerminalOutput, IpcHttpTransport and the static path and launch
 * helpers of CliEnvironment. FakeEnvironment keeps files in a dictionary keyed by path and counts
 * app starts. Its delays move a FakeTimeProvider forward at once, so retry and wait loops finish
 * instantly. Its OnDelay hook lets a test change files between attempts. FakeTransport records
 * each descriptor and request it gets and answers through a test-supplied function, which may
 * throw to imitate an unreachable broker. RunAsync wires both fakes into a client and returns the
 * transport with the result for inspection.
 */
using System.Net;
using System.Net.Sockets;
using Fiddler.QuickExec.Contracts;
using FiddlerEverywhere.Cli;
using Microsoft.Extensions.Time.Testing;

namespace Fiddler.Tests;

public class CliTests
{
    private const string Settings = "/home/u/.fiddler/Settings/electron-settings.json";
    private const string Instance = "/home/u/.fiddler/fiddler-cli-instance.json";

    private sealed class FakeEnvironment : ICliEnvironment
    {
        /// <summary>
        /// Files start with the CLI enabled, so a test that needs it disabled removes or replaces
        /// this entry.
        /// </summary>
        public Dictionary<string, string> Files { get; } = new() { [Settings] = "{\"enableCLI\": true}" };
        public FakeTimeProvider Clock { get; } = new();
        public int Starts { get; private set; }
        public Action? OnDelay { get; set; }
        public string HomeDirectory => "/home/u";
        public string CurrentDirectory => "/work";
        public TimeProvider TimeProvider => Clock;
        public string? ReadFile(string path) => Files.GetValueOrDefault(path);
        public bool IsProcessAlive(int pid) => true;
        /// <summary>
        /// Starting only increments the counter and writes no descriptor, so a test that needs one
        /// after a start must add it through OnDelay.
        /// </summary>
        public void StartApp(bool hidden) => Starts++;

        /// <summary>
        /// The clock jumps by the whole delay before OnDelay runs, and the cancellation token is
        /// not checked.
        /// </summary>
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            Clock.Advance(delay);
            OnDelay?.Invoke();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The descriptor always carries pid 10 and has no productVersion.
        /// </summary>
        public void Describe(string endpoint, int protocolVersion = 1) =>
            Files[Instance] = $"{{\"protocolVersion\": {protocolVersion}, \"brokerEndpoint\": \"{endpoint}\", \"pid\": 10}}";
    }

    private sealed class FakeTransport(Func<InstanceDescriptor, CommandRequest, CommandResult> reply) : IQuickExecTransport
    {
        public List<(InstanceDescriptor Descriptor, CommandRequest Request)> Sent { get; } = [];

        public Task<CommandResult> SendAsync(InstanceDescriptor descriptor, CommandRequest request, CancellationToken cancellationToken)
        {
            Sent.Add((descriptor, request));
            return Task.FromResult(reply(descriptor, request));
        }
    }

    /// <summary>
    /// A handled success with message done, which formats to done plus a newline on stdout.
    /// </summary>
    private static readonly CommandResult Done = new() { Handled = true, Success = true, Message = "done" };

    private static async Task<(ExecutionResult Result, FakeTransport Transport)> RunAsync(FakeEnvironment environment, Func<InstanceDescriptor, CommandRequest, CommandResult> reply, string[] args, CancellationToken cancellationToken = default)
    {
        var transport = new FakeTransport(reply);
        return (await new QuickExecClient(environment, transport).ExecuteAsync(args, cancellationToken), transport);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"enableCLI\": \"true\"}")]
    public async Task DisabledCliRefusesToRun(string? settings)
    {
        var environment = new FakeEnvironment();
        environment.Files.Remove(Settings);
        if (settings is not null) environment.Files[Settings] = settings;
        var (result, transport) = await RunAsync(environment, (_, _) => Done, ["dump", "out.json"]);
        Assert.Equal(1, result.ExitCode);
        Assert.StartsWith("Fiddler CLI is currently disabled.", result.Stderr);
        Assert.Empty(transport.Sent);
    }

    [Fact]
    public async Task NotReadyIsRetriedUntilTheSignInWindowExpires()
    {
        var environment = new FakeEnvironment();
        environment.Describe("/s");
        // The reply stays not_ready until the client marks the sign-in wait as expired, then turns
        // into sign_in_required.
        var (result, transport) = await RunAsync(environment, (_, request) => new CommandResult
        {
            Handled = true,
            ExitCode = 1,
            ErrorCode = request.SignInWaitExpired == true ? "sign_in_required" : "not_ready",
            Message = "not signed in",
        }, ["dump", "out.json"]);
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("errorCode: sign_in_required", result.Stderr);
        // More than two sends show that the client retried. Every send but the last leaves the
        // flag null, and only the final one sets it.
        Assert.True(transport.Sent.Count > 2);
        Assert.All(transport.Sent[..^1], sent => Assert.Null(sent.Request.SignInWaitExpired));
        Assert.True(transport.Sent[^1].Request.SignInWaitExpired);
    }

    [Fact]
    public async Task ProtocolMismatchIsReported()
    {
        var environment = new FakeEnvironment();
        // A descriptor that states protocol version 2 is refused with protocol_mismatch.
        environment.Describe("/s", protocolVersion: 2);
        var (result, _) = await RunAsync(environment, (_, _) => Done, ["dump", "out.json"]);
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("errorCode: protocol_mismatch", result.Stderr);
    }

    [Fact]
    public async Task UnreachableInstanceStartsTheAppAndSkipsItsStaleDescriptor()
    {
        var environment = new FakeEnvironment();
        environment.Describe("/old");
        // The descriptor is rewritten only after the first start, so /new appears at the first
        // delay that follows StartApp.
        environment.OnDelay = () => { if (environment.Starts == 1) environment.Describe("/new"); };
        // A refused connection wrapped in HttpRequestException makes /old count as unreachable.
        // The expected outcome is one app start and exactly two sends, to /old and then /new.
        var (result, transport) = await RunAsync(environment, (descriptor, _) => descriptor.BrokerEndpoint == "/old"
            ? throw new HttpRequestException("refused", new SocketException((int)SocketError.ConnectionRefused))
            : Done, ["dump", "out.json"]);
        Assert.Equal(new ExecutionResult(0, "done\n", ""), result);
        Assert.Equal(1, environment.Starts);
        Assert.Equal(["/old", "/new"], transport.Sent.Select(sent => sent.Descriptor.BrokerEndpoint));
    }

    [Fact]
    public async Task UnhandledOperationFailureSendsTelemetry()
    {
        var environment = new FakeEnvironment();
        environment.Describe("/s");
        // The command reply is unhandled, since Handled defaults to false, and fails with
        // operation_failed. Only the telemetry-only follow-up gets Done.
        var (result, transport) = await RunAsync(environment, (_, request) => request.TelemetryOnly is null
            ? new CommandResult { ExitCode = 1, ErrorCode = "operation_failed", Message = "disk full" }
            : Done, ["Dump", "out.json"]);
        Assert.Equal(new ExecutionResult(1, "", "disk full\nerrorCode: operation_failed\n"), result);
        // Skipping the command leaves the path argument, which has been joined with /work.
        Assert.Equal(["/work/out.json"], transport.Sent[0].Request.Args[1..]);
        // The command name "Dump" arrives lowercased as dump in the telemetry event.
        Assert.Equal(new TelemetryEvent("dump", "failure", "operation_failed"), transport.Sent[1].Request.TelemetryOnly);
    }

    [Fact]
    public async Task CancelledCommandIsReported()
    {
        // The token is already cancelled before the client runs.
        var (result, _) = await RunAsync(new FakeEnvironment(), (_, _) => Done, ["dump"], new CancellationToken(true));
        Assert.Equal(1, result.ExitCode);
        Assert.StartsWith("The command was cancelled.", result.Stderr);
    }

    [Fact]
    public async Task DelayLetsTheWholeFractionalDelayPass()
    {
        var environment = new CliEnvironment();
        // The delays tried are 1.7, 2.7 and so on up to 19.7 ms, each with a fraction. Each is
        // checked on the real clock to last at least as long as requested.
        for (var milliseconds = 1.7; milliseconds < 20; milliseconds++)
        {
            var start = environment.TimeProvider.GetTimestamp();
            await environment.DelayAsync(TimeSpan.FromMilliseconds(milliseconds), CancellationToken.None);
            Assert.True(environment.TimeProvider.GetElapsedTime(start) >= TimeSpan.FromMilliseconds(milliseconds));
        }
    }

    [Fact]
    public void FormatEscapesAndPrefersRawOutput()
    {
        var escaped = TerminalOutput.Format(new CommandResult { Success = true, Message = "a\u001b[2Jb\u202Ec", Data = new() { ["path"] = "x\ny" } });
        Assert.Equal("a\\u{1b}[2Jb\\u{202e}c\npath: x\\u{a}y\n", escaped.Stdout);
        // When Stdout is set, it is passed through unchanged with exit code 3, and Message and
        // Data are dropped.
        var raw = TerminalOutput.Format(new CommandResult { ExitCode = 3, Stdout = "out\n", Message = "ignored", Data = new() { ["k"] = "v" } });
        Assert.Equal(new ExecutionResult(3, "out\n", ""), raw);
    }

    [Theory]
    [InlineData("https://example.com/a", true, true)]
    [InlineData("fiddlerapp://sign-in", true, true)]
    [InlineData("https://example.com/a", false, false)]
    [InlineData("javascript:alert(1)", true, false)]
    [InlineData("https://example.com/\u001b]8;;", true, false)]
    public void FormatLinksOnlyCleanAbsoluteUrls(string url, bool hyperlinks, bool linked)
    {
        var result = TerminalOutput.Format(new CommandResult { ExitCode = 1, Message = "m", RemediationUrl = url }, hyperlinks);
        // A result is linked only when an ESC sequence appears in stderr. The quick-link text is
        // always present. Turning hyperlinks off, a javascript: scheme or a URL containing an
        // escape all leave it unlinked.
        Assert.Equal(linked, result.Stderr.Contains('\u001b'));
        Assert.Contains("You can follow the quick link: ", result.Stderr);
    }

    private sealed class ReplyHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }

    private static Task<CommandResult> SendAsync(HttpStatusCode status, string body) =>
        new IpcHttpTransport(_ => new ReplyHandler(status, body)).SendAsync(new InstanceDescriptor(1, "/s", "", 10), new CommandRequest(["dump"]), CancellationToken.None);

    [Fact]
    public async Task TransportReadsErrorBodiesAndRejectsBadReplies()
    {
        // A 500 with a JSON body is still parsed and its exitCode of 4 kept. A non-JSON 500 raises
        // HttpRequestException. A 200 body without exitCode is rejected as unparsable.
        Assert.Equal(4, (await SendAsync(HttpStatusCode.InternalServerError, "{\"success\": false, \"exitCode\": 4}")).ExitCode);
        await Assert.ThrowsAsync<HttpRequestException>(() => SendAsync(HttpStatusCode.InternalServerError, "oops"));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => SendAsync(HttpStatusCode.OK, "{\"success\": true}"));
        Assert.Contains("unparsable", error.Message);
    }

    [Theory]
    [InlineData(null, "Could not find appPath")]
    [InlineData("{", "Could not parse")]
    [InlineData("{\"appPath\": \"app/fiddler\"}", "Could not find appPath")]
    public void LinuxAppPathNeedsAnAbsoluteConfiguredPath(string? config, string error)
    {
        // A null config parses as an empty object and reports the missing appPath. "{" fails to
        // parse. A relative appPath is not fully qualified and also counts as missing.
        Assert.StartsWith(error, Assert.Throws<InvalidOperationException>(() => CliEnvironment.ResolveAppPath(CliPlatform.Linux, "/opt/cli/fiddler-cli", config)).Message);
    }

    [Fact]
    public void AppPathAndLaunchFollowThePlatformLayout()
    {
        Assert.Equal("/opt/app/fiddler", CliEnvironment.ResolveAppPath(CliPlatform.Linux, "/opt/cli/fiddler-cli", "{\"appPath\": \"/opt/app/fiddler\"}"));
        // Four levels above /a/b/c/d/e is /a, so the Windows and macOS paths are built from /a.
        Assert.Equal("/a/Fiddler Everywhere.exe", CliEnvironment.ResolveAppPath(CliPlatform.Windows, "/a/b/c/d/e/fiddler-cli", null));
        Assert.Equal("/a/MacOS/Fiddler Everywhere", CliEnvironment.ResolveAppPath(CliPlatform.MacOS, "/a/b/c/d/e/fiddler-cli", null));
        var launch = CliEnvironment.CreateLaunchInfo(CliPlatform.Linux, "/opt/app/fiddler", hidden: true);
        Assert.Equal("/bin/sh", launch.FileName);
        // The order matters: the script, then fiddler-cli as $0, then the app path, with --hidden
        // appended last.
        Assert.Equal(["-c", "exec /usr/bin/setsid \"$@\" </dev/null >/dev/null 2>&1", "fiddler-cli", "/opt/app/fiddler", "--hidden"], launch.ArgumentList);
        Assert.DoesNotContain("--hidden", CliEnvironment.CreateLaunchInfo(CliPlatform.Linux, "/opt/app/fiddler", hidden: false).ArgumentList);
    }

    [Theory]
    [InlineData("--hidden dump out.json", true, "dump /work/out.json")]
    [InlineData("run -- --hidden", false, "run -- --hidden")]
    public void PrepareArgumentsTakesHiddenAndMakesDumpPathsAbsolute(string args, bool hidden, string prepared)
    {
        Assert.Equal(prepared.Split(' '), QuickExecClient.PrepareArguments(args.Split(' '), "/work", out var parsedHidden));
        Assert.Equal(hidden, parsedHidden);
    }

    [Fact]
    public void UnhandledDefaultsToUnknownCommand()
    {
        // With no arguments, the result is neither handled nor successful and carries the
        // unknown_command code and the default message.
        var result = QuickExecCommandResult.Unhandled();
        Assert.False(result.Handled || result.Success);
        Assert.Equal(QuickExecErrorCodes.UnknownCommand, result.ErrorCode);
        Assert.Equal("No built-in command or active script handled this command.", result.Message);
    }
}
