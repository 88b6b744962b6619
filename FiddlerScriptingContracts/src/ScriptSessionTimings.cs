/*
 * Records one session's timestamps, timing counts and connection facts as an immutable record, so
 * two instances compare equal when every property matches. Twelve DateTime stamps always carry a
 * value, while seven more are nullable. The int and long fields hold times and sizes, and the
 * booleans describe the connection and the data.
 */
using System;
using System.Security.Cryptography;

namespace Fiddler.Scripting.Contracts
{
    /// <summary>
    /// Generated equality compares DateTime values by ticks alone, so a UTC stamp and a local stamp
    /// with the same ticks count as equal.
    /// </summary>
    public sealed record ScriptSessionTimings
    {
        /// <summary>
        /// An unset non-nullable stamp keeps DateTime.MinValue, which reads the same as a stamp
        /// really set to that value.
        /// </summary>
        public DateTime ClientConnected { get; init; }

        public DateTime ClientBeginRequest { get; init; }

        public DateTime FiddlerGotRequestHeaders { get; init; }

        public DateTime ClientDoneRequest { get; init; }

        public DateTime ServerConnected { get; init; }

        public DateTime FiddlerBeginRequest { get; init; }

        public DateTime ServerGotRequest { get; init; }

        public DateTime ServerBeginResponse { get; init; }

        public DateTime FiddlerGotResponseHeaders { get; init; }

        public DateTime ServerDoneResponse { get; init; }

        public DateTime ClientBeginResponse { get; init; }

        public DateTime ClientDoneResponse { get; init; }

        /// <summary>
        /// These stamps stay null when no value was set, unlike the stamps above.
        /// </summary>
        public DateTime? ClientHandshakeEstablished { get; init; }

        public DateTime? ServerHandshakeEstablished { get; init; }

        public DateTime? ConnectionEstablishedOn { get; init; }

        public DateTime? ReplyWithTunnelOn { get; init; }

        public DateTime? CertificateRetreivedOn { get; init; }

        public DateTime? TunnelOpenedOn { get; init; }

        public DateTime? TunnelClosedOn { get; init; }

        public int GatewayDeterminationTime { get; init; }

        public int DNSTime { get; init; }

        public int TCPConnectTime { get; init; }

        public long RequestRulesProcessingDuration { get; init; }

        public long RequestBreakpointDuration { get; init; }

        public long HeadersRulesProcessingDuration { get; init; }

        public long ResponseRulesProcessingDuration { get; init; }

        public long ResponseBreakpointDuration { get; init; }

        public int TrailersSize { get; init; }

        public bool IsDataModifiedByRules { get; init; }

        public bool IsDataIncomplete { get; init; }

        public bool IsConnect { get; init; }

        public bool IsReusedConnect { get; init; }

        public bool IsOpen { get; init; }

        public bool IsFiddlerGenerated { get; init; }
    }
}
