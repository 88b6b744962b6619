/*
 * Tests the script worker contracts: the length-prefixed message protocol, the capability and
 * argument rules for session operations, the limits on built-in commands, tag value capture and
 * restore, and order-sensitive equality for transfer and timing data. Framed builds raw streams of
 * 4-byte little-endian headers so the protocol reader can be fed sizes it should refuse. Each test
 * builds its own objects, so no state is shared between tests.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Fiddler.Scripting.Contracts;

namespace Fiddler.Tests;

public class ScriptingContractsTests
{
    /// <summary>
    /// Writes each header as a 4-byte little-endian int with nothing after it, so a stream of only
    /// headers tests how sizes are checked.
    /// </summary>
    private static MemoryStream Framed(params int[] headers)
    {
        var stream = new MemoryStream();
        foreach (var header in headers)
        {
            var bytes = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, header);
            stream.Write(bytes);
        }
        // Rewinds so the reader starts at the first header and not at the end of the stream.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public async Task ProtocolRoundTripsChunkedAndLegacyMessages()
    {
        // A 200,000-character source makes the message large, which is the chunked case in the
        // test name.
        var source = new string('x', 200_000);
        using var stream = new MemoryStream();
        await ScriptWorkerProtocol.WriteAsync(stream, new ScriptWorkerInboundMessage { Request = new() { Source = source, Session = new() { Flags = { ["UI-Color"] = "red" } } } }, CancellationToken.None);
        stream.Position = 0;
        var read = await ScriptWorkerProtocol.ReadAsync<ScriptWorkerInboundMessage>(stream, CancellationToken.None);
        Assert.Equal(source, read.Request!.Source);
        // The flag is written as "UI-Color" and read as "ui-color", so the test expects flag keys
        // to match regardless of case after a round trip.
        Assert.Equal("red", read.Request.Session!.Flags["ui-color"]);
        // The reader must use up the whole stream, with nothing left over after the message.
        Assert.Equal(stream.Length, stream.Position);

        var json = JsonSerializer.SerializeToUtf8Bytes(new ScriptWorkerRequest { Operation = "legacy" });
        // Framed writes a 4-byte header holding the JSON length. Moving to position 4 and writing
        // the bytes gives a plain header followed by the JSON body.
        using var legacy = Framed(json.Length);
        legacy.Position = 4;
        legacy.Write(json);
        legacy.Position = 0;
        Assert.Equal("legacy", (await ScriptWorkerProtocol.ReadAsync<ScriptWorkerRequest>(legacy, CancellationToken.None)).Operation);
    }

    /// <summary>
    /// Zero, a size just over MaxMessageBytes, and a negative header followed by an oversize one
    /// must each throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(ScriptWorkerProtocol.MaxMessageBytes + 1)]
    [InlineData(unchecked((int)0x80000000), ScriptWorkerProtocol.MaxMessageBytes + 1)]
    public async Task ProtocolRefusesBadSizes(params int[] headers)
    {
        await Assert.ThrowsAsync<InvalidDataException>(() => ScriptWorkerProtocol.ReadAsync<ScriptWorkerRequest>(Framed(headers), CancellationToken.None));
    }

    [Fact]
    public void OperationCapabilitiesAndArguments()
    {
        var abort = new ScriptSessionOperation { Kind = ScriptSessionOperationKind.AbortSession, Changes = new() };
        // AbortSession with Changes needs CanCommitSessionAtBoundary as well as CanAbortSession.
        // Either one alone is rejected.
        Assert.False(abort.HasRequiredCapability(new() { CanAbortSession = true }));
        Assert.True(abort.HasRequiredCapability(new() { CanAbortSession = true, CanCommitSessionAtBoundary = true }));
        Assert.True(new ScriptSessionOperation { Kind = ScriptSessionOperationKind.Refresh }.HasRequiredCapability(new() { CanRefreshSession = true }));
        var all = new ScriptWorkerRequest { CanRefreshSession = true, CanCommitSessionAtBoundary = true, CanAbortSession = true, CanCreateResponse = true, CanIgnoreSession = true, CanAssignResponse = true, CanSaveMetadata = true, CanLoadResponseFromFile = true };
        // An undefined kind (99) is rejected even when the request grants every capability it has.
        Assert.False(new ScriptSessionOperation { Kind = (ScriptSessionOperationKind)99, Changes = new() }.HasRequiredCapability(all));
        Assert.False(new ScriptSessionOperation { Kind = (ScriptSessionOperationKind)99, Changes = new() }.HasValidArguments());

        Assert.True(new ScriptSessionOperation { Kind = ScriptSessionOperationKind.Refresh }.HasValidArguments());
        // Refresh is valid only without Changes. Adding an empty Changes makes it invalid.
        Assert.False(new ScriptSessionOperation { Kind = ScriptSessionOperationKind.Refresh, Changes = new() }.HasValidArguments());
        Assert.True(new ScriptSessionOperation { Kind = ScriptSessionOperationKind.AssignResponse, Changes = new(), ResponseToAssign = new() }.HasValidArguments());
        Assert.False(new ScriptSessionOperation { Kind = ScriptSessionOperationKind.AssignResponse, Changes = new() }.HasValidArguments());
        // A FilePath is accepted for LoadResponseFromFile but makes CreateResponse invalid.
        Assert.False(new ScriptSessionOperation { Kind = ScriptSessionOperationKind.CreateResponse, Changes = new(), FilePath = "/tmp/a" }.HasValidArguments());
        Assert.True(new ScriptSessionOperation { Kind = ScriptSessionOperationKind.LoadResponseFromFile, Changes = new(), FilePath = "/tmp/a" }.HasValidArguments());
    }

    [Fact]
    public void BuiltInCommandLimits()
    {
        // The third argument may be at most 32, so 33 is refused.
        Assert.Contains("at most 32", ScriptBuiltInCommand.GetLimitViolation("dump", [], 33));
        // A name of only whitespace gets the 1-256 character message.
        Assert.Contains("1-256 characters", ScriptBuiltInCommand.GetLimitViolation("  ", [], 1));
        // The 65 entries are all null, yet the count message is expected, so the count is checked
        // before the entries.
        Assert.Contains("at most 64 arguments", ScriptBuiltInCommand.GetLimitViolation("dump", new string[65], 1));
        Assert.Contains("non-null", ScriptBuiltInCommand.GetLimitViolation("dump", [null!], 1));
        // GetLimitViolation returns null when every limit is met, here with the third argument
        // exactly at 32.
        Assert.Null(ScriptBuiltInCommand.GetLimitViolation("dump", ["out.json"], 32));
    }

    [Fact]
    public void TagValuesCaptureAndRestore()
    {
        foreach (var value in new object?[] { 42, new[] { "a", "b" }, null })
        {
            Assert.True(ScriptTagValue.TryCapture(value, out var captured));
            Assert.True(captured!.TryRestore(out var restored));
            // Equal compares the restored string array element by element, not by reference.
            Assert.Equal(value, restored);
        }
        // DateTime cannot be captured, so TryCapture returns false.
        Assert.False(ScriptTagValue.TryCapture(DateTime.UtcNow, out _));
    }

    [Fact]
    public void TagGraphsAreValidatedBeforeCapture()
    {
        static ScriptTagValue Tag(object value) { ScriptTagValue.TryCapture(value, out var tag); return tag!; }
        // Node 0 holds a direct value in "name" and links to node 1 through "scores" by its index.
        // Node 1 holds an int array.
        ScriptTagGraph Graph(params ScriptTagGraph.Node[] extra) => new()
        {
            Nodes = [new() { TypeName = "Person", Members = { ["name"] = new() { Value = Tag("Ann") }, ["scores"] = new() { Reference = 1 } } }, new() { Value = Tag(new[] { 1, 2 }) }, .. extra]
        };

        Assert.True(ScriptTagValue.TryCapture(Graph(), out var captured));
        Assert.True(captured!.TryRestore(out var restored));
        Assert.Equal("Person", ((ScriptTagGraph)restored!).Nodes[0].TypeName);
        // An extra node that no member refers to makes capture fail.
        Assert.False(ScriptTagValue.TryCapture(Graph(new ScriptTagGraph.Node { Value = Tag(new[] { 3 }) }), out _));
        var both = Graph();
        // Giving "scores" a Value while it keeps its Reference makes the member ambiguous, and
        // capture is refused.
        both.Nodes[0].Members["scores"].Value = Tag(1);
        Assert.False(ScriptTagValue.TryCapture(both, out _));
    }

    [Fact]
    public void MessageTransferValuesEqual()
    {
        var first = new ScriptOutboundMessage { Size = 1 };
        var second = new ScriptOutboundMessage { Size = 2 };
        Assert.True(ScriptMessageTransferData.ValuesEqual(null, null));
        // A default instance and one with an empty Outbound array are not equal.
        Assert.False(ScriptMessageTransferData.ValuesEqual(new(), new() { Outbound = [] }));
        // Order matters: the same two messages in swapped order compare unequal.
        Assert.False(ScriptMessageTransferData.ValuesEqual(new() { Outbound = [first, second] }, new() { Outbound = [second, first] }));
        Assert.True(ScriptMessageTransferData.ValuesEqual(new() { Outbound = [first, second] }, new() { Outbound = [first, second] }));
        var many = new ScriptMessageTransferData { Outbound = Enumerable.Repeat(first, ScriptMessageTransferData.MaxMessages + 1).ToArray() };
        // With more than MaxMessages entries, the limit makes even an instance compared with
        // itself unequal. Passing enforceLimit: false turns that check off.
        Assert.False(ScriptMessageTransferData.ValuesEqual(many, many));
        Assert.True(ScriptMessageTransferData.ValuesEqual(many, many, enforceLimit: false));
    }

    [Fact]
    public void ReadTimingsValuesEqual()
    {
        var first = new ScriptReadTiming { Size = 1 };
        var second = new ScriptReadTiming { Size = 2 };
        Assert.False(ScriptReadTimings.ValuesEqual(new() { Client = null! }, new()));
        Assert.False(ScriptReadTimings.ValuesEqual(new() { Client = [first, second] }, new() { Client = [second, first] }));
        Assert.True(ScriptReadTimings.ValuesEqual(new() { Client = [first, second] }, new() { Client = [first, second] }));
        // With 600 client and 500 server entries, the limited comparison fails, so the test can
        // show that enforceLimit: false removes it.
        var many = new ScriptReadTimings { Client = Enumerable.Repeat(first, 600).ToArray(), Server = Enumerable.Repeat(first, 500).ToArray() };
        Assert.False(ScriptReadTimings.ValuesEqual(many, many));
        Assert.True(ScriptReadTimings.ValuesEqual(many, many, enforceLimit: false));
    }
}
