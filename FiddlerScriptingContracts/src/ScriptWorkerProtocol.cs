/*
 * Defines the messages a script worker sends back to its host and the framing used to move any
 * such message over a stream as JSON. Session operations and built-in commands each validate
 * themselves against the request's capability flags or fixed size limits before they are acted on.
 * Writers always send a chunked frame: a marker length, a run of length-prefixed chunks, and a
 * four-byte zero terminator. Readers accept either that chunked frame or a single length-prefixed
 * payload. Writes to the same stream are serialized through a per-stream gate, so frames from
 * concurrent callers never interleave.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Fiddler.Scripting.Contracts;

/// <summary>
/// Body sanitization options: by default only requests are masked with the Mask text, nothing is
/// stripped, and SettingsChangedAt takes the UTC time at which the instance was built.
/// </summary>
public sealed record ScriptBodySanitizationSettings
{
    public string Mask { get; init; } = "!!!sanitized!!!";
    public bool SanitizeRequest { get; init; } = true;
    public bool SanitizeResponse { get; init; }
    public bool StripRequest { get; init; }
    public bool StripResponse { get; init; }
    public string AdditionalKeywords { get; init; } = string.Empty;
    public string AdditionalRegexes { get; init; } = string.Empty;
    public DateTime SettingsChangedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// A request from the script to act on a session, identified by SessionId and Sequence; the host
/// checks it with both methods below before acting.
/// </summary>
public sealed class ScriptSessionOperation
{
    public int SessionId { get; set; }
    public long Sequence { get; set; }
    public ScriptSessionOperationKind Kind { get; set; }
    public ScriptSessionSnapshot? Changes { get; set; }
    public ScriptResponseData? ResponseToAssign { get; set; }
    public string? FilePath { get; set; }

    /// <summary>
    /// Refresh needs only CanRefreshSession; every other kind also needs
    /// CanCommitSessionAtBoundary, and any kind not listed is refused.
    /// </summary>
    public bool HasRequiredCapability(ScriptWorkerRequest request)
    {
        return Kind switch
        {
            ScriptSessionOperationKind.Refresh => request.CanRefreshSession,
            ScriptSessionOperationKind.AbortSession => request.CanAbortSession && request.CanCommitSessionAtBoundary,
            ScriptSessionOperationKind.CreateResponse => request.CanCreateResponse && request.CanCommitSessionAtBoundary,
            ScriptSessionOperationKind.IgnoreSession => request.CanIgnoreSession && request.CanCommitSessionAtBoundary,
            ScriptSessionOperationKind.AssignResponse => request.CanAssignResponse && request.CanCommitSessionAtBoundary,
            ScriptSessionOperationKind.SaveMetadata => request.CanSaveMetadata && request.CanCommitSessionAtBoundary,
            ScriptSessionOperationKind.LoadResponseFromFile => request.CanLoadResponseFromFile && request.CanCommitSessionAtBoundary,
            _ => false
        };
    }

    /// <summary>
    /// Checks that the payload fits the kind: Refresh carries nothing, while every other listed
    /// kind must carry Changes. For example, CreateResponse with Changes set and no response or
    /// path passes, but AssignResponse without ResponseToAssign fails.
    /// </summary>
    public bool HasValidArguments()
    {
        if (Kind == ScriptSessionOperationKind.Refresh)
        {
            return Changes is null && ResponseToAssign is null && FilePath is null;
        }

        if (Kind is not (ScriptSessionOperationKind.AbortSession or ScriptSessionOperationKind.CreateResponse or ScriptSessionOperationKind.IgnoreSession or ScriptSessionOperationKind.AssignResponse or ScriptSessionOperationKind.SaveMetadata or ScriptSessionOperationKind.LoadResponseFromFile))
        {
            return false;
        }

        // ResponseToAssign must be present exactly for AssignResponse, and FilePath may be set
        // only for SaveMetadata or LoadResponseFromFile, where it is allowed but not required.
        return Changes is not null
            && (Kind == ScriptSessionOperationKind.AssignResponse) == (ResponseToAssign is not null)
            && (Kind is ScriptSessionOperationKind.SaveMetadata or ScriptSessionOperationKind.LoadResponseFromFile || FilePath is null);
    }
}

/// <summary>
/// Outcome of a session operation; BooleanResult and Session are nullable, so a result can carry
/// neither.
/// </summary>
public sealed class ScriptSessionOperationResult
{
    public bool Success { get; set; }
    public bool? BooleanResult { get; set; }
    public string? Error { get; set; }
    public ScriptSessionSnapshot? Session { get; set; }
}

/// <summary>
/// Reply to a ScriptSessionOperation, carrying the same SessionId and Sequence fields plus the
/// connection, invocation and generation Guids also found on ScriptWorkerResponse.
/// </summary>
public sealed class ScriptSessionOperationResponse
{
    public Guid ConnectionId { get; set; }
    public Guid InvocationId { get; set; }
    public Guid GenerationId { get; set; }
    public int SessionId { get; set; }
    public long Sequence { get; set; }
    public ScriptSessionOperationResult Result { get; set; } = new();
}

/// <summary>
/// A Fiddler CLI command requested by a script, bounded by the limits below.
/// </summary>
public sealed class ScriptBuiltInCommand
{
    public const int MaxCommandsPerInvocation = 32;
    public const int MaxCommandLength = 256;
    public const int MaxArguments = 64;
    public const int MaxArgumentLength = 4096;

    public Guid Id { get; set; }
    public string Command { get; set; } = string.Empty;
    public string[] Arguments { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Returns the first broken limit as a message, or null when all pass; checks run in order
    /// count, command, argument list, then each argument. With a count starting at 1, command 32
    /// passes and command 33 fails; a whitespace-only command also fails.
    /// </summary>
    public static string? GetLimitViolation(string? command, string[]? arguments, int commandNumber)
    {
        if (commandNumber > MaxCommandsPerInvocation)
        {
            return $"A script can run at most {MaxCommandsPerInvocation} Fiddler CLI commands per hook.";
        }

        if (string.IsNullOrWhiteSpace(command) || command.Length > MaxCommandLength)
        {
            return $"A Fiddler CLI command must be 1-{MaxCommandLength} characters.";
        }

        if (arguments is null || arguments.Length > MaxArguments)
        {
            return $"A Fiddler CLI command accepts at most {MaxArguments} arguments.";
        }

        foreach (string argument in arguments)
        {
            if (argument is null || argument.Length > MaxArgumentLength)
            {
                return $"A Fiddler CLI argument must be non-null and at most {MaxArgumentLength} characters.";
            }
        }

        return null;
    }
}

public sealed class ScriptBuiltInCommandResponse
{
    public Guid ConnectionId { get; set; }
    public Guid InvocationId { get; set; }
    public Guid GenerationId { get; set; }
    public Guid CommandId { get; set; }
    public ScriptCommandResult Result { get; set; } = new();
}

/// <summary>
/// What the worker returns for an invocation: a hook result, which is never null by default, and
/// optionally a built-in command or a session operation.
/// </summary>
public sealed class ScriptWorkerResponse
{
    public int Version { get; set; } = 1;
    public Guid ConnectionId { get; set; }
    public Guid InvocationId { get; set; }
    public Guid GenerationId { get; set; }
    public ScriptHookResult Result { get; set; } = new();
    public ScriptBuiltInCommand? BuiltInCommand { get; set; }
    public ScriptSessionOperation? SessionOperation { get; set; }
}

public static class ScriptWorkerProtocol
{
    /// <summary>
    /// 16 MiB for bodies and 80 MiB for a whole message, in bytes; the source limit is in
    /// characters, not bytes.
    /// </summary>
    public const int MaxBodyBytes = 16 * 1024 * 1024;
    public const int MaxMessageBytes = 80 * 1024 * 1024;
    public const int MaxSourceCharacters = 256 * 1024;
    /// <summary>
    /// Equals int.MinValue, a length no valid plain frame can have, since plain sizes must be
    /// positive; it marks a chunked frame.
    /// </summary>
    private const int ChunkedMessage = unchecked((int)0x80000000);
    private const int WriteChunkBytes = 64 * 1024;
    /// <summary>
    /// Deserializing JSON nested deeper than 16 levels throws instead of recursing further.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { MaxDepth = 16 };
    /// <summary>
    /// The table holds stream keys weakly, so each stream's semaphore lives only as long as the
    /// stream itself is reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<Stream, SemaphoreSlim> WriteGates = new();

    /// <summary>
    /// Writes one chunked frame: the marker, the JSON split into chunks by ChunkedMessageStream,
    /// then four zero bytes that the reader takes as a zero-length final chunk.
    /// </summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken,
        Action? onWriteStarted = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        byte[] length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, ChunkedMessage);
        // Holding the gate for the whole frame keeps bytes from concurrent writers on the same
        // stream from mixing.
        SemaphoreSlim gate = WriteGates.GetValue(stream, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Runs after the gate is held and before any byte is written, so the callback marks
            // the real start of this frame.
            onWriteStarted?.Invoke();
            await stream.WriteAsync(length, cancellationToken).ConfigureAwait(false);
            // The wrapper is created over the transport without closing it, so the terminator and
            // flush below still go to the same stream.
            await using var chunks = new ChunkedMessageStream(stream, false);
            await JsonSerializer.SerializeAsync(chunks, message, Options, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(new byte[4], cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Reads one frame in either format. A chunked frame is streamed through ChunkedMessageStream;
    /// otherwise the prefix is a plain byte count from 1 to 80 MiB and that many bytes are read at
    /// once. A JSON null throws InvalidDataException in both paths.
    /// </summary>
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        byte[] length = new byte[4];
        await stream.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
        int size = BinaryPrimitives.ReadInt32LittleEndian(length);
        if (size == ChunkedMessage)
        {
            await using var chunks = new ChunkedMessageStream(stream, true);
            return await JsonSerializer.DeserializeAsync<T>(chunks, Options, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("Empty scripting message.");
        }
        // Zero, negative and oversize lengths throw here; the marker value was already handled
        // above.
        if (size <= 0 || size > MaxMessageBytes)
        {
            throw new InvalidDataException("Invalid scripting message size.");
        }
        byte[] payload = new byte[size];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(payload, Options)
            ?? throw new InvalidDataException("Empty scripting message.");
    }

    /// <summary>
    /// Stream adapter over the transport that, in one direction only, either splits written bytes
    /// into length-prefixed chunks or reassembles them while enforcing the per-chunk and total size
    /// limits.
    /// </summary>
    private sealed class ChunkedMessageStream : Stream
    {
        private readonly Stream transport;
        private readonly bool reading;
        /// <summary>
        /// Bytes still unread in the current chunk; zero means the next read must take a new chunk
        /// header.
        /// </summary>
        private int remaining;
        private long total;
        /// <summary>
        /// Set once the zero-length terminator is read; later reads return 0 without touching the
        /// transport.
        /// </summary>
        private bool ended;
        private readonly byte[] length = new byte[4];
        public ChunkedMessageStream(Stream transport, bool reading) => (this.transport, this.reading) = (transport, reading);
        public override bool CanRead => reading;
        public override bool CanWrite => !reading;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        /// <summary>
        /// Returns 0 only at the terminator or for an empty buffer, so a consumer reading to the
        /// end stops exactly after the terminator and leaves the next frame untouched.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!reading)
            {
                throw new NotSupportedException();
            }
            if (buffer.Length == 0 || ended)
            {
                return 0;
            }
            if (remaining == 0)
            {
                await transport.ReadExactlyAsync(length, cancellationToken).ConfigureAwait(false);
                remaining = BinaryPrimitives.ReadInt32LittleEndian(length);
                if (remaining is < 0 or > MaxMessageBytes)
                {
                    throw new InvalidDataException("Invalid scripting chunk size.");
                }
                if (remaining == 0)
                {
                    ended = true;
                    return 0;
                }
            }
            // Reading at most the remaining chunk length keeps the next chunk header from being
            // consumed as data.
            int read = await transport.ReadAsync(buffer[..Math.Min(buffer.Length, remaining)], cancellationToken).ConfigureAwait(false);
            // A zero read inside a chunk means the transport ended mid-message.
            if (read == 0)
            {
                throw new EndOfStreamException("Incomplete scripting message.");
            }
            remaining -= read;
            total += read;
            // total adds up every chunk, so many small chunks cannot exceed 80 MiB in all.
            if (total > MaxMessageBytes)
            {
                throw new InvalidDataException("Scripting message is too large.");
            }
            return read;
        }

        /// <summary>
        /// Splits the buffer into pieces of at most 64 KiB; a 150,000-byte buffer goes out as
        /// 65,536, 65,536 and 18,928. An empty buffer writes nothing, so a zero header never
        /// appears before the real terminator.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (reading)
            {
                throw new NotSupportedException();
            }
            while (!buffer.IsEmpty)
            {
                int count = Math.Min(buffer.Length, WriteChunkBytes);
                BinaryPrimitives.WriteInt32LittleEndian(length, count);
                await transport.WriteAsync(length, cancellationToken).ConfigureAwait(false);
                await transport.WriteAsync(buffer[..count], cancellationToken).ConfigureAwait(false);
                buffer = buffer[count..];
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        /// <summary>
        /// Flushing is a no-op here because WriteAsync flushes the transport after writing the
        /// terminator.
        /// </summary>
        public override void Flush() { }
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Only async paths are implemented; synchronous calls throw, so the wrapper must be driven
        /// through SerializeAsync and DeserializeAsync as the methods above do.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
