/*
 * Response contracts passed to scripts: a status line, headers, pseudo-headers and body, and a
 * trailers variant with the same status fields and headers but no body.
 */
using System;

namespace Fiddler.Scripting.Contracts;

public sealed class ScriptResponseData
{
	/// <summary>
	/// The null! initializers leave these members null until they are assigned, unlike the empty
	/// defaults in ScriptResponseTrailers.
	/// </summary>
	public string HttpVersion { get; set; } = null!;

	public int ResponseCode { get; set; }

	public string ResponseStatus { get; set; } = null!;

	public bool IsTrailers { get; set; }

	public ScriptHeader[] Headers { get; set; } = null!;

	public ScriptHeader[] PseudoHeaders { get; set; } = null!;

	public byte[] Body { get; set; } = null!;
}

public sealed class ScriptResponseTrailers
{
	public string HttpVersion { get; set; } = string.Empty;

	public int ResponseCode { get; set; }

	public string ResponseStatus { get; set; } = string.Empty;

	public bool IsTrailers { get; set; }

	public ScriptHeader[] Headers { get; set; } = Array.Empty<ScriptHeader>();
}
