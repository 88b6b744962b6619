// Sends a script worker request through the framed protocol and checks a session operation and a
// built-in command against it. Usage: ScriptingExample <url> <method> <command> [arguments...]
using Fiddler.Scripting.Contracts;

// Missing positional arguments fall back to a local URL and GET; a missing command stays null
// until the built-in command turns it into an empty string.
var url = args.ElementAtOrDefault(0) ?? "http://localhost/";
var method = args.ElementAtOrDefault(1) ?? "GET";
var command = args.ElementAtOrDefault(2);
// Everything after the third argument is used twice: captured into the session tag and passed as
// the built-in command's arguments.
var arguments = args.Skip(3).ToArray();

ScriptTagValue.TryCapture(arguments, out var tag);
var snapshot = new ScriptSessionSnapshot { SessionId = 1, FullUrl = url, RequestMethod = method, Tag = tag! };
var request = new ScriptWorkerRequest
{
    ConnectionId = Guid.NewGuid(),
    InvocationId = Guid.NewGuid(),
    GenerationId = Guid.NewGuid(),
    Operation = "Invoke",
    HookName = "OnBeforeRequest",
    Session = snapshot,
    CanRefreshSession = true,
    CanCommitSessionAtBoundary = true,
    CanSaveMetadata = true
};

using var stream = new MemoryStream();
// The message is framed into memory and read back from the same stream, so every printed value has
// made the full trip.
await ScriptWorkerProtocol.WriteAsync(stream, new ScriptWorkerInboundMessage { Request = request }, CancellationToken.None);
// Writing leaves the position at the end, where a read would find no frame.
stream.Position = 0;
var arrived = (await ScriptWorkerProtocol.ReadAsync<ScriptWorkerInboundMessage>(stream, CancellationToken.None)).Request!;
arrived.Session!.Tag.TryRestore(out var restored);
Console.WriteLine($"operation: {arrived.Operation} ({stream.Length} bytes framed)");
Console.WriteLine($"url: {arrived.Session.FullUrl}");
Console.WriteLine($"method: {arrived.Session.RequestMethod}");
Console.WriteLine($"tag: [{string.Join(", ", (string[])restored!)}]");

// One operation is checked under two kinds against the capabilities of the request that arrived,
// so the kind alone changes the outcome.
var operation = new ScriptSessionOperation { SessionId = 1, Kind = ScriptSessionOperationKind.SaveMetadata, Changes = arrived.Session };
Console.WriteLine($"{operation.Kind} allowed: {operation.HasRequiredCapability(arrived)}, arguments valid: {operation.HasValidArguments()}");
operation.Kind = ScriptSessionOperationKind.AbortSession;
Console.WriteLine($"{operation.Kind} allowed: {operation.HasRequiredCapability(arrived)}, arguments valid: {operation.HasValidArguments()}");

var builtIn = new ScriptBuiltInCommand { Id = Guid.NewGuid(), Command = command ?? string.Empty, Arguments = arguments };
var violation = ScriptBuiltInCommand.GetLimitViolation(builtIn.Command, builtIn.Arguments, 1);
Console.WriteLine($"command '{builtIn.Command}' with {builtIn.Arguments.Length} argument(s): {violation ?? "within limits"}");
