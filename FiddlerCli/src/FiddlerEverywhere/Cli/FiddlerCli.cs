/*
 * Runs one command-line request against a running desktop instance through a local broker.
 * QuickExecClient first checks that the CLI is enabled in the settings file, then reads an
 * instance descriptor file to find the broker endpoint and process id, and asks the environment to
 * start the app when no live instance is recorded. IpcHttpTransport posts the arguments as JSON
 * over HTTP/1.1, using a named pipe on Windows and a Unix domain socket elsewhere. Startup,
 * waiting and "not_ready" polling all share one 30-second budget measured from a single timestamp.
 * Failures become terminal output and, where possible, are reported as telemetry through the same
 * broker.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace FiddlerEverywhere.Cli;

/// <summary>
/// RecordFailureAsync adds notes to Stderr through with-expressions and leaves the exit code and
/// Stdout as they are.
/// </summary>
public sealed record ExecutionResult(int ExitCode, string Stdout, string Stderr);

public static class WireJson
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading; both the request and the
    /// response go through these options.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}

public sealed class IpcHttpTransport : IQuickExecTransport
{
    /// <summary>
    /// Builds a fresh handler for each send from the descriptor; the parameterless constructor
    /// supplies the socket-based factory below.
    /// </summary>
    private readonly Func<InstanceDescriptor, HttpMessageHandler> createHandler;

    public IpcHttpTransport() : this(CreateHandler) { }

    public IpcHttpTransport(Func<InstanceDescriptor, HttpMessageHandler> createHandler) => this.createHandler = createHandler;

    public async Task<CommandResult> SendAsync(InstanceDescriptor descriptor, CommandRequest request, CancellationToken cancellationToken)
    {
        // The timeout is infinite, so only the caller's token and the bound set in
        // SendBoundedAsync end a request.
        using var client = new HttpClient(createHandler(descriptor)) { Timeout = Timeout.InfiniteTimeSpan };
        // The host in this URL only fills the request line and Host header; ConnectCallback
        // ignores it and connects to the descriptor's endpoint. The exact 1.1 policy rules out any
        // version negotiation.
        using var message = new HttpRequestMessage(HttpMethod.Post, "http://localhost/exec")
        {
            Content = JsonContent.Create(request, options: WireJson.Options),
            Version = HttpVersion.Version11,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        try
        {
            var result = await response.Content.ReadFromJsonAsync<CommandResult>(WireJson.Options, cancellationToken).ConfigureAwait(false);
            // An error status is accepted only when the body parsed to a failed result with a
            // nonzero exit code, so the broker's structured error reaches the user. For example, a
            // 500 with success false and exit code 2 is returned, while a 500 with success true,
            // or with exit code 0, throws HttpRequestException.
            if (result is null || result.Success || result.ExitCode == 0) response.EnsureSuccessStatusCode();
            // Null can only get here with a success status, because any error status has already
            // thrown on the line above.
            return result ?? throw new InvalidOperationException("The Fiddler CLI broker returned an empty response.");
        }
        catch (JsonException ex)
        {
            // When the body is not JSON, an error status wins as HttpRequestException; only a 2xx
            // response with an unreadable body gets the message below.
            response.EnsureSuccessStatusCode();
            throw new InvalidOperationException("The Fiddler CLI broker returned an unparsable response.", ex);
        }
    }

    private static SocketsHttpHandler CreateHandler(InstanceDescriptor descriptor) => new()
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectCallback = async (_, cancellationToken) =>
        {
            if (OperatingSystem.IsWindows())
            {
                var endpoint = descriptor.BrokerEndpoint;
                // NamedPipeClientStream wants the bare pipe name, so the prefix is stripped
                // without regard to case: `\\.\pipe\name` becomes `name`.
                if (endpoint.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase)) endpoint = endpoint[@"\\.\pipe\".Length..];
                var pipe = new NamedPipeClientStream(".", endpoint, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    // A connect that takes longer than 1000 ms becomes FileNotFoundException,
                    // which IsUnreachable treats as a dead broker, so ExecuteAsync can launch the
                    // app instead.
                    await pipe.ConnectAsync(1000, cancellationToken).ConfigureAwait(false);
                    return pipe;
                }
                catch (TimeoutException timeout)
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw new FileNotFoundException("The Fiddler CLI broker pipe is unavailable.", timeout);
                }
                catch (Exception exception)
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    // Rethrows the original exception with its stack trace once the pipe has been
                    // released.
                    ExceptionDispatchInfo.Capture(exception).Throw();
                    throw;
                }
            }
            // Elsewhere the endpoint is the path of a Unix domain socket. The NetworkStream owns
            // the socket, so disposing the stream closes it; when the connect fails, the socket is
            // disposed here.
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try
            {
                await socket.ConnectAsync(new UnixDomainSocketEndPoint(descriptor.BrokerEndpoint), cancellationToken).ConfigureAwait(false);
                return new NetworkStream(socket, true);
            }
            catch { socket.Dispose(); throw; }
        }
    };
}

public sealed class QuickExecClient
{
    /// <summary>
    /// Must equal the descriptor's protocolVersion, or the command ends with "protocol_mismatch".
    /// </summary>
    public const int ProtocolVersion = 1;
    /// <summary>
    /// The total budget for launching the app and retrying "not_ready" answers, counted from the
    /// timestamp taken in ExecuteAsync.
    /// </summary>
    public static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan TelemetryTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Kept as its own type so the catch in ExecuteAsync can map it to "protocol_mismatch", while
    /// any other InvalidOperationException becomes "operation_failed".
    /// </summary>
    private sealed class ProtocolMismatchException(string message) : InvalidOperationException(message);

    private readonly ICliEnvironment environment;
    private readonly IQuickExecTransport transport;
    private readonly bool hyperlinks;

    public QuickExecClient(ICliEnvironment environment, IQuickExecTransport transport, bool hyperlinks = false)
    {
        this.environment = environment;
        this.transport = transport;
        this.hyperlinks = hyperlinks;
    }

    public async Task<ExecutionResult> ExecuteAsync(string[] args, CancellationToken cancellationToken = default)
    {
        // The telemetry name is the first token not starting with '-', lowercased:
        // ["--hidden","Dump","x"] gives "dump". It is "unknown" when there is no such token.
        var commandName = args.FirstOrDefault(token => !token.StartsWith('-'))?.ToLowerInvariant() ?? "unknown";
        var start = environment.TimeProvider.GetTimestamp();
        InstanceDescriptor? unreachable = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var tokens = PrepareArguments(args, environment.CurrentDirectory, out var hidden);
            CheckSettings();
            var descriptor = ReadDescriptor();
            var started = false;
            // A descriptor whose process is gone is dropped, so the loop below launches the app.
            if (descriptor is not null && !environment.IsProcessAlive(descriptor.Pid)) descriptor = null;
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (descriptor is null)
                {
                    // `started` stops the unreachable catch below from firing after a launch, so
                    // the app is started at most twice and later connection errors fall to the
                    // outer catch.
                    environment.StartApp(hidden);
                    started = true;
                    descriptor = await WaitForInstanceAsync(start, unreachable, cancellationToken).ConfigureAwait(false);
                }
                CheckProtocol(descriptor);
                try
                {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Once the budget is spent, one last request goes out with the second argument
                    // true and a full RequestTimeout, and its answer is returned whatever it is.
                    // Otherwise the bound is the smaller of 30 s and what remains: at 12 s elapsed
                    // that is 18 s.
                    var expired = Remaining(start) <= TimeSpan.Zero;
                    var request = new CommandRequest(tokens, expired ? true : null);
                    var timeout = expired ? RequestTimeout : Min(RequestTimeout, Remaining(start));
                    var result = await SendBoundedAsync(descriptor, request, timeout, cancellationToken).ConfigureAwait(false);
                    // Only a "not_ready" answer inside the budget leads to another round.
                    if (result.Success || result.ErrorCode != "not_ready" || expired)
                    {
                        var mapped = TerminalOutput.Format(result, hyperlinks);
                        // Only unhandled "operation_failed" results are sent as telemetry.
                        if (!result.Handled && result.ErrorCode == "operation_failed")
                            mapped = await RecordFailureAsync(mapped, commandName, "operation_failed", cancellationToken).ConfigureAwait(false);
                        return mapped;
                    }
                    var delay = Remaining(start);
                    // Waits at most 250 ms, or less if less remains. With nothing left, the next
                    // round is the final expired attempt.
                    if (delay > TimeSpan.Zero) await environment.DelayAsync(Min(PollInterval, delay), cancellationToken).ConfigureAwait(false);
                }
                }
                catch (Exception exception) when (!started && IsUnreachable(exception))
                {
                    // Remembers the dead instance so WaitForInstanceAsync skips the stale
                    // descriptor still on disk, then clears it so the outer loop starts the app.
                    unreachable = descriptor;
                    descriptor = null;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller sends no telemetry. An OperationCanceledException while
            // the token is not cancelled goes to the next catch.
            return TerminalOutput.Failure("The command was cancelled.", "operation_failed");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or HttpRequestException or SocketException or TimeoutException or OperationCanceledException or Win32Exception or ArgumentException)
        {
            // Only the listed exception types become output plus telemetry; any other type
            // propagates to the caller.
            var code = exception is ProtocolMismatchException ? "protocol_mismatch" : "operation_failed";
            var failure = TerminalOutput.Failure(exception.Message, code);
            return await RecordFailureAsync(failure, commandName, code, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drops each "--hidden" before a "--" token. After "--", every token is kept as given,
    /// including "--hidden".
    /// </summary>
    public static string[] PrepareArguments(string[] args, string currentDirectory, out bool hidden)
    {
        var parsed = new List<string>();
        hidden = false;
        var passthrough = false;
        foreach (var arg in args)
        {
            if (!passthrough && arg == "--hidden") hidden = true;
            else { parsed.Add(arg); passthrough |= arg == "--"; }
        }

        // Exactly "dump <path>" gets an absolute path: ["dump","out.saz"] run in /home/u becomes
        // /home/u/out.saz. Option-like or blank second tokens are left alone.
        if (parsed.Count == 2 && parsed[0].Equals("dump", StringComparison.OrdinalIgnoreCase) && !parsed[1].StartsWith('-') && !string.IsNullOrWhiteSpace(parsed[1]))
            parsed[1] = Path.GetFullPath(parsed[1], currentDirectory);
        return parsed.ToArray();
    }

    private string FiddlerPath(params string[] parts) => Path.Combine(environment.HomeDirectory, ".fiddler", Path.Combine(parts));

    /// <summary>
    /// A null read counts as disabled, and only the JSON literal true enables the CLI; the string
    /// "true" or the number 1 does not.
    /// </summary>
    private void CheckSettings()
    {
        string? settings;
        try { settings = environment.ReadFile(FiddlerPath("Settings", "electron-settings.json")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new InvalidOperationException("Could not read Electron settings.", exception); }
        if (settings is null) throw new InvalidOperationException("Fiddler CLI is currently disabled.");
        JsonDocument document;
        try { document = JsonDocument.Parse(settings); }
        catch (JsonException exception) { throw new InvalidOperationException("Could not parse Electron settings.", exception); }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("Invalid Electron settings.");
            if (!document.RootElement.TryGetProperty("enableCLI", out var enabled) || enabled.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("Fiddler CLI is currently disabled.");
        }
    }

    /// <summary>
    /// Returns null for an absent, malformed or incomplete descriptor, so the caller launches the
    /// app; only read failures throw. It needs a pid of at least 1, an int protocolVersion and a
    /// non-empty brokerEndpoint, and productVersion defaults to "".
    /// </summary>
    private InstanceDescriptor? ReadDescriptor()
    {
        var path = FiddlerPath("fiddler-cli-instance.json");
        string? text;
        try { text = environment.ReadFile(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new IOException($"Could not read the Fiddler CLI descriptor at '{path}': {exception.Message}", exception); }
        if (text is null) return null;
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("pid", out var pid) || pid.ValueKind != JsonValueKind.Number || !pid.TryGetInt32(out var parsedPid) || parsedPid < 1 ||
                !root.TryGetProperty("protocolVersion", out var protocol) || protocol.ValueKind != JsonValueKind.Number || !protocol.TryGetInt32(out var parsedProtocol) ||
                !root.TryGetProperty("brokerEndpoint", out var endpoint) || endpoint.ValueKind != JsonValueKind.String || endpoint.GetString() is not { Length: > 0 } parsedEndpoint) return null;
            var version = root.TryGetProperty("productVersion", out var versionValue) && versionValue.ValueKind == JsonValueKind.String ? versionValue.GetString() ?? "" : "";
            return new InstanceDescriptor(parsedProtocol, parsedEndpoint, version, parsedPid);
        }
        catch (JsonException) { return null; }
    }

    private static void CheckProtocol(InstanceDescriptor descriptor)
    {
        if (descriptor.ProtocolVersion != ProtocolVersion)
            throw new ProtocolMismatchException($"Fiddler CLI protocol version mismatch (running instance: {descriptor.ProtocolVersion}, command client: {ProtocolVersion}). Update Fiddler Everywhere or this command client so both match.");
    }

    private async Task<InstanceDescriptor> WaitForInstanceAsync(long start, InstanceDescriptor? unreachable, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var descriptor = ReadDescriptor();
            // With no unreachable instance, comparing a pid to null is always unequal, so any live
            // descriptor passes. Otherwise the pid or the endpoint must differ from the dead one.
            if (descriptor is not null && environment.IsProcessAlive(descriptor.Pid) &&
                (descriptor.Pid != unreachable?.Pid || descriptor.BrokerEndpoint != unreachable?.BrokerEndpoint))
            {
                CheckProtocol(descriptor);
                return descriptor;
            }
            // Shares the start timestamp with ExecuteAsync, so time spent waiting here is taken
            // from the command's own budget.
            var remaining = Remaining(start);
            if (remaining <= TimeSpan.Zero)
                throw new TimeoutException("Timed out waiting for Fiddler Everywhere to start.");
            await environment.DelayAsync(Min(PollInterval, remaining), cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<CommandResult> SendBoundedAsync(InstanceDescriptor descriptor, CommandRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // WaitAsync stops the wait on the environment's clock without stopping the send
            // itself; the linked source is cancelled in finally so an abandoned transport call is
            // told to stop.
            return await transport.SendAsync(descriptor, request, requestCancellation.Token).WaitAsync(timeout, environment.TimeProvider, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException(request.TelemetryOnly is not null ? "Failure telemetry timed out." : "Timed out waiting for the Fiddler CLI broker response.");
        }
        finally { await requestCancellation.CancelAsync().ConfigureAwait(false); }
    }

    /// <summary>
    /// Adds a note to Stderr instead of throwing for any failure except OutOfMemoryException,
    /// cancellation included. Settings are checked again, so a disabled CLI sends nothing and
    /// reports why.
    /// </summary>
    private async Task<ExecutionResult> RecordFailureAsync(ExecutionResult failure, string commandName, string errorCode, CancellationToken cancellationToken)
    {
        // Looking up the descriptor is local; telemetry is transmitted through the same broker.
        try
        {
            CheckSettings();
            var descriptor = ReadDescriptor();
            if (descriptor is null || !environment.IsProcessAlive(descriptor.Pid) || descriptor.ProtocolVersion != ProtocolVersion)
                return failure with { Stderr = failure.Stderr + "Failure telemetry was not sent: no compatible running broker.\n" };
            var result = await SendBoundedAsync(descriptor, new CommandRequest([], TelemetryOnly: new TelemetryEvent(commandName, "failure", errorCode)), TelemetryTimeout, cancellationToken).ConfigureAwait(false);
            if (!result.Success)
                return failure with { Stderr = failure.Stderr + "Failure telemetry was not accepted by the broker.\n" };
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return failure with { Stderr = failure.Stderr + "Failure telemetry was not sent: " + TerminalOutput.Sanitize(exception.Message, false) + "\n" };
        }
        return failure;
    }

    /// <summary>
    /// Goes negative once the budget is exceeded; callers compare it with zero.
    /// </summary>
    private TimeSpan Remaining(long start) => StartupTimeout - environment.TimeProvider.GetElapsedTime(start);
    private static TimeSpan Min(TimeSpan left, TimeSpan right) => left < right ? left : right;
    /// <summary>
    /// Follows the inner-exception chain, so an HttpRequestException that wraps the
    /// FileNotFoundException from ConnectCallback also counts as unreachable.
    /// </summary>
    private static bool IsUnreachable(Exception exception) => exception is FileNotFoundException ||
        exception is SocketException { SocketErrorCode: SocketError.ConnectionRefused or SocketError.NotConnected or SocketError.AddressNotAvailable } ||
        exception.InnerException is not null && IsUnreachable(exception.InnerException);
}
