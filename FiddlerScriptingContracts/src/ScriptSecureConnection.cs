/*
 * Certificate validation context handed to scripts: the expected common name, port, policy-error
 * and validity codes, the raw server certificate and an optional chain whose elements carry
 * certificate bytes and status entries. Arrays and strings default to empty, so only
 * ServerCertificate and Chain start null.
 */
using System;

namespace Fiddler.Scripting.Contracts;

public sealed class ScriptCertificateContext
{
	public string ExpectedCN { get; set; } = string.Empty;

	public int TargetPort { get; set; }

	public int PolicyErrors { get; set; }

	public int ValidityState { get; set; }

	public byte[]? ServerCertificate { get; set; }

	public ScriptCertificateChain? Chain { get; set; }
}

public sealed class ScriptCertificateStatus
{
	public int Status { get; set; }

	public string Information { get; set; } = string.Empty;
}

public sealed class ScriptCertificateChainElement
{
	public byte[] Certificate { get; set; } = Array.Empty<byte>();

	public ScriptCertificateStatus[] Status { get; set; } = Array.Empty<ScriptCertificateStatus>();

	public string Information { get; set; } = string.Empty;
}

public sealed class ScriptCertificateChain
{
	public ScriptCertificateChainElement[] Elements { get; set; } = Array.Empty<ScriptCertificateChainElement>();

	public ScriptCertificateStatus[] Status { get; set; } = Array.Empty<ScriptCertificateStatus>();
}
