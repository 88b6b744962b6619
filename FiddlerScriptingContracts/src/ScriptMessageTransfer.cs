/*
 * Data contracts for scripted message traffic: read timings, plus outbound and inbound message
 * records holding their times and sizes, grouped in a transfer container. ValuesEqual compares two
 * containers array by array using record value equality. By default it treats any container
 * holding more than MaxMessages messages as unequal.
 */
using System;
using System.Linq;

namespace Fiddler.Scripting.Contracts;

public sealed record ScriptReadTiming
{
	public long TimestampMilliseconds { get; init; }

	public int Size { get; init; }
}

public sealed class ScriptMessageTransferData
{
	public const int MaxMessages = 1024;

	public ScriptOutboundMessage[]? Outbound { get; init; }

	public ScriptInboundMessage[]? Inbound { get; init; }

	public static bool ValuesEqual(ScriptMessageTransferData? first, ScriptMessageTransferData? second, bool enforceLimit = true)
	{
		if (first is null || second is null)
			return first is null && second is null;
		if (enforceLimit)
		{
			// Counts are summed as long so that two large arrays cannot overflow int; for example,
			// 600 outbound plus 500 inbound gives 1100, which is over 1024, so the result is false
			// even for identical data.
			var firstCount = (long)(first.Outbound?.Length ?? 0) + (first.Inbound?.Length ?? 0);
			var secondCount = (long)(second.Outbound?.Length ?? 0) + (second.Inbound?.Length ?? 0);
			if (firstCount > MaxMessages || secondCount > MaxMessages)
				return false;
		}
		// A null array equals only another null array, so an empty array never equals a null one.
		return (first.Outbound is null ? second.Outbound is null : second.Outbound is not null && first.Outbound.SequenceEqual(second.Outbound))
			&& (first.Inbound is null ? second.Inbound is null : second.Inbound is not null && first.Inbound.SequenceEqual(second.Inbound));
	}
}

public sealed record ScriptOutboundMessage
{
	public DateTime SentOn { get; init; }

	public DateTime? DeliveredOn { get; init; }

	public int Size { get; init; }
}

public sealed record ScriptInboundMessage
{
	public DateTime ReceivedOn { get; init; }

	public DateTime? TransferredOn { get; init; }

	public int Size { get; init; }
}
