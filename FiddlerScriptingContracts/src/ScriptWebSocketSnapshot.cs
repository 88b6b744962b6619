/*
 * Snapshot of one WebSocket frame for scripts: direction, finality, abort flag, frame type,
 * payload and full frame bytes, an optional masking key, and read and send timestamps.
 */
using System;

namespace Fiddler.Scripting.Contracts;

public sealed class ScriptWebSocketSnapshot
{
	public int Id { get; set; }

	public bool IsOutbound { get; set; }

	public bool IsFinalFrame { get; set; }

	public bool WasAborted { get; set; }

	public byte FrameType { get; set; }

	public byte[] RawPayload { get; set; } = Array.Empty<byte>();

	public byte[] FrameBytes { get; set; } = Array.Empty<byte>();

	public byte[]? MaskingKey { get; set; }

	public DateTime DoneRead { get; set; }

	public DateTime BeginSend { get; set; }

	public DateTime DoneSend { get; set; }
}
