/*
 * Messages sent to the script worker: an envelope with optional slots for a request, command and
 * session-operation responses, a cancellation and a completion acknowledgement, tied by
 * connection, invocation and generation Guids. ScriptWorkerRequest describes one operation with
 * optional source, position, prepared script id, hook name and a TimeoutMs defaulting to 3000. It
 * also carries session, certificate and WebSocket data, plus Can flags granting session and
 * WebSocket capabilities.
 */
using System;

namespace Fiddler.Scripting.Contracts;

public sealed class ScriptWorkerInboundMessage
{
	public int Version { get; set; } = 1;

	public ScriptWorkerRequest? Request { get; set; }

	public ScriptBuiltInCommandResponse? CommandResponse { get; set; }

	public ScriptSessionOperationResponse? SessionOperationResponse { get; set; }

	public ScriptWorkerCancellation? Cancellation { get; set; }

	public ScriptWorkerInvocationCompletion? CompletionAcknowledgement { get; set; }
}

public sealed class ScriptWorkerInvocationCompletion
{
	public Guid ConnectionId { get; set; }

	public Guid InvocationId { get; set; }

	public Guid GenerationId { get; set; }
}

public sealed class ScriptWorkerCancellation
{
	public Guid ConnectionId { get; set; }

	public Guid InvocationId { get; set; }

	public Guid GenerationId { get; set; }
}

public sealed class ScriptWorkerRequest
{
	public int Version { get; set; } = 1;

	public Guid ConnectionId { get; set; }

	public Guid InvocationId { get; set; }

	public Guid GenerationId { get; set; }

	public string Operation { get; set; } = string.Empty;

	public string? Source { get; set; }

	public int Line { get; set; }

	public int Column { get; set; }

	public Guid? PreparedScriptId { get; set; }

	public string? HookName { get; set; }

	public int TimeoutMs { get; set; } = 3000;

	public ScriptSessionSnapshot? Session { get; set; }

	public ScriptBodySanitizationSettings? BodySanitization { get; set; }

	public ScriptCertificateContext? Certificate { get; set; }

	public ScriptWebSocketSnapshot? WebSocket { get; set; }

	public string[]? CommandParameters { get; set; }

	public bool CanRefreshSession { get; set; }

	public bool CanCommitSessionAtBoundary { get; set; }

	public bool CanAbortSession { get; set; }

	public bool CanCreateResponse { get; set; }

	public bool CanIgnoreSession { get; set; }

	public bool CanAssignResponse { get; set; }

	public bool CanSaveMetadata { get; set; }

	public bool CanLoadResponseFromFile { get; set; }

	public bool CanCommitWebSocketAtBoundary { get; set; }
}
