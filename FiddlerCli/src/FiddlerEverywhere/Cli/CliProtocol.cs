/*
 * Records exchanged between the CLI and the running app: the descriptor of an instance, a request
 * carrying the command-line arguments with optional flags, and the result the CLI prints and exits
 * with.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FiddlerEverywhere.Cli;

public sealed record InstanceDescriptor(int ProtocolVersion, string BrokerEndpoint, string ProductVersion, int Pid);

public sealed record TelemetryEvent(string CommandName, string Outcome, string? ErrorCode);

/// <summary>
/// Null optional fields are left out of the JSON, so a plain request serializes with Args alone.
/// </summary>
public sealed record CommandRequest(
    string[] Args,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? SignInWaitExpired = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TelemetryEvent? TelemetryOnly = null);

public sealed record CommandResult
{
    public bool Handled { get; init; }
    public bool Success { get; init; }
    /// <summary>
    /// Deserialization fails when ExitCode is absent instead of silently defaulting to 0.
    /// </summary>
    [JsonRequired]
    public int ExitCode { get; init; }
    public string? Message { get; init; }
    public Dictionary<string, string>? Data { get; init; }
    public string? ErrorCode { get; init; }
    public string? RemediationText { get; init; }
    public string? RemediationUrl { get; init; }
    public string Stdout { get; init; }
    public string Stderr { get; init; }
}
