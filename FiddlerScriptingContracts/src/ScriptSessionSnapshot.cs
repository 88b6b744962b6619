/*
 * Holds a copy of one HTTP session's request line, response status, headers, bodies, flags and
 * captured connection data as plain settable properties, shaped for System.Text.Json. Many
 * captured values are nullable, so an unset value stays distinct from zero or false. Request text
 * and arrays start with defaults, while the response body, the response and pseudo header arrays,
 * and the trailers start null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Fiddler.Scripting.Contracts
{
    public sealed class ScriptSessionSnapshot
    {
        /// <summary>
        /// Equals 1024 × 1024 bytes.
        /// </summary>
        public const int MaxBodyBytes = 1_048_576;

        public int SessionId { get; set; }

        public ScriptTagValue Tag { get; set; }

        public string FullUrl { get; set; } = string.Empty;

        public string Hostname { get; set; } = string.Empty;

        public string RequestMethod { get; set; } = string.Empty;

        /// <summary>
        /// Until set, these defaults describe a plain http request using HTTP/1.1 with UTF-8 header
        /// text.
        /// </summary>
        public string RequestHttpVersion { get; set; } = "HTTP/1.1";

        public string HeaderEncodingName { get; set; } = "utf-8";

        public string RequestUriScheme { get; set; } = "http";

        public byte[] RequestRawPath { get; set; } = Array.Empty<byte>();

        public string ResponseHttpVersion { get; set; } = string.Empty;

        public string PathAndQuery { get; set; } = string.Empty;

        public string ResponseStatus { get; set; } = string.Empty;

        public int? CapturedState { get; set; }

        public bool? CapturedBypassGateway { get; set; }

        public bool? CapturedIsTunnel { get; set; }

        public bool? CapturedHasWebSocketMessages { get; set; }

        public bool? CapturedHasGrpcMessages { get; set; }

        public bool? CapturedTunnelIsOpen { get; set; }

        public long? CapturedTunnelIngressByteCount { get; set; }

        public long? CapturedTunnelEgressByteCount { get; set; }

        public uint? CapturedBitFlags { get; set; }

        public string CapturedClientIp { get; set; }

        public int? CapturedClientPort { get; set; }

        public int? CapturedLocalProcessId { get; set; }

        public int? CapturedUiSharedId { get; set; }

        public int? CapturedServerCertificatePolicyErrors { get; set; }

        public ScriptSessionTimings CapturedTimings { get; set; }

        public ScriptMessageTransferData CapturedMessageTransferData { get; set; }

        public ScriptReadTimings CapturedReadTimings { get; set; }

        public long? CapturedRequestBodySize { get; set; }

        public int? CapturedRequestHeadersSize { get; set; }

        public long? CapturedResponseBodySize { get; set; }

        public int? CapturedResponseHeadersSize { get; set; }

        /// <summary>
        /// Kept apart from RequestBody, which defaults to an empty array rather than null.
        /// </summary>
        public bool RequestBodyIsNull { get; set; }

        public string RequestUriUserInfo { get; set; }

        public byte[] RequestBody { get; set; } = Array.Empty<byte>();

        public bool ResponseIsTrailers { get; set; }

        public int ResponseCode { get; set; }

        /// <summary>
        /// Unlike RequestBody, this starts null, so readers must check before using its length.
        /// </summary>
        public byte[] ResponseBody { get; set; }

        /// <summary>
        /// Keys are compared case-insensitively, so "X" and "x" name the same flag; replacing the
        /// dictionary drops that comparer unless the new one sets it. A message read back fills this
        /// dictionary rather than replacing it, so the comparer survives the trip.
        /// </summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public Dictionary<string, string> Flags { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only this header array starts empty; the three header arrays after it start null.
        /// </summary>
        public ScriptHeader[] RequestHeaders { get; set; } = Array.Empty<ScriptHeader>();

        public ScriptHeader[] ResponseHeaders { get; set; }

        public ScriptHeader[] RequestPseudoHeaders { get; set; }

        public ScriptHeader[] ResponsePseudoHeaders { get; set; }

        /// <summary>
        /// Set separately from ResponseTrailers, which starts null.
        /// </summary>
        public bool ResponseTrailersCaptured { get; set; }

        public ScriptResponseTrailers ResponseTrailers { get; set; }
    }
}
