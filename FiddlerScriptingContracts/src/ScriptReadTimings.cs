/*
 * Groups client and server read timing arrays and compares two groups by value. The comparison
 * fails on any null array or null entry and, unless enforceLimit is false, on any group whose
 * combined read count exceeds MaxReads. It then matches each side in order, using the items' own
 * equality.
 */
using System;
using System.Linq;

namespace Fiddler.Scripting.Contracts
{
    public sealed class ScriptReadTimings
    {
        public const int MaxReads = 1024;

        public ScriptReadTiming[] Client { get; init; } = Array.Empty<ScriptReadTiming>();

        public ScriptReadTiming[] Server { get; init; } = Array.Empty<ScriptReadTiming>();

        public static bool ValuesEqual(
            ScriptReadTimings first,
            ScriptReadTimings second,
            bool enforceLimit = true)
        {
            // Two nulls are equal; one null against a group is not.
            if (first == null || second == null)
            {
                return ReferenceEquals(first, second);
            }

            // The long casts keep the length sum from overflowing int. For example, 1000 client
            // plus 25 server reads gives 1025, over MaxReads, so the result is false even for
            // identical groups.
            if (first.Client == null ||
                first.Server == null ||
                second.Client == null ||
                second.Server == null ||
                (enforceLimit &&
                    ((long) first.Client.Length + first.Server.Length > MaxReads ||
                     (long) second.Client.Length + second.Server.Length > MaxReads)))
            {
                return false;
            }

            // Null entries make the result false even when both groups hold them in the same
            // places.
            return first.Client.All(item => item != null) &&
                first.Server.All(item => item != null) &&
                second.Client.All(item => item != null) &&
                second.Server.All(item => item != null) &&
                first.Client.SequenceEqual(second.Client) &&
                first.Server.SequenceEqual(second.Server);
        }
    }
}
