using System.Globalization;
using System.Text;

namespace FiddlerEverywhere.Cli;

public static class TerminalOutput
{
    public static string Sanitize(string value, bool preserveNewlines = false)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Covers C0/C1 controls (including tab and carriage return) plus bidirectional marks,
            // embeddings, overrides, isolates and line/paragraph separators, which can reorder or
            // hide terminal text.
            var dangerous = char.IsControl(ch) ||
                ch is '\u061C' or '\u200E' or '\u200F' or '\u2028' or '\u2029' ||
                ch is >= '\u202A' and <= '\u202E' ||
                ch is >= '\u2066' and <= '\u2069';
            // With preserveNewlines, only '\n' is kept; '\r' and '\t' are still escaped.
            if (dangerous && (!preserveNewlines || ch != '\n'))
            {
                builder.Append("\\u{").Append(((int)ch).ToString("x", CultureInfo.InvariantCulture)).Append('}');
            }
            else
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    public static ExecutionResult Format(CommandResult result, bool hyperlinks = false)
    {
        // Raw output takes precedence: when either stream is set, Message, Data and remediation
        // fields are ignored and only the streams are sanitized.
        if (result.Stdout is not null || result.Stderr is not null)
        {
            return new ExecutionResult(
                result.ExitCode,
                Sanitize(result.Stdout ?? string.Empty, true),
                Sanitize(result.Stderr ?? string.Empty, true));
        }

        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        if (result.Success && !string.IsNullOrEmpty(result.Message))
        {
            stdout.Append(Sanitize(result.Message)).Append('\n');
        }

        // A null Data prints nothing, and a null value prints as an empty string after "key: ".
        foreach (var (key, value) in result.Data ?? new Dictionary<string, string>())
        {
            stdout.Append(Sanitize(key)).Append(": ").Append(Sanitize(value ?? string.Empty)).Append('\n');
        }

        if (!result.Success)
        {
            // Failure text always goes to stderr, even when Message is empty, with a default when
            // it is null.
            stderr.Append(Sanitize(result.Message ?? "The command failed.")).Append('\n');
            if (!string.IsNullOrEmpty(result.RemediationText))
            {
                stderr.Append("Suggested action: ").Append(Sanitize(result.RemediationText)).Append('\n');
            }

            if (!string.IsNullOrEmpty(result.RemediationUrl))
            {
                var url = Sanitize(result.RemediationUrl);
                // A URL counts as safe only if sanitizing left it unchanged, it parses as
                // absolute, and its scheme is one of the three listed.
                var safe = url == result.RemediationUrl &&
                    Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    uri.Scheme is "http" or "https" or "fiddlerapp";
                stderr.Append("You can follow the quick link: ");
                // Wraps the URL in an OSC 8 terminal hyperlink sequence; otherwise the sanitized
                // text is printed as-is.
                stderr.Append(hyperlinks && safe ? $"\u001B]8;;{url}\u001B\\{url}\u001B]8;;\u001B\\" : url);
                stderr.Append('\n');
            }

            if (!string.IsNullOrEmpty(result.ErrorCode))
            {
                stderr.Append("errorCode: ").Append(Sanitize(result.ErrorCode)).Append('\n');
            }
        }

        return new ExecutionResult(result.ExitCode, stdout.ToString(), stderr.ToString());
    }

    /// <summary>
    /// Routes through Format so the message and errorCode land on stderr with exit code 1.
    /// </summary>
    public static ExecutionResult Failure(string message, string errorCode = "operation_failed") =>
        Format(new CommandResult { Handled = true, ExitCode = 1, Message = message, ErrorCode = errorCode });
}

public enum CliPlatform
{
    Windows,
    MacOS,
    Linux
}

public interface ICliEnvironment
{
    string HomeDirectory { get; }
    string CurrentDirectory { get; }
    TimeProvider TimeProvider { get; }
    string? ReadFile(string path);
    bool IsProcessAlive(int pid);
    void StartApp(bool hidden);
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

public interface IQuickExecTransport
{
    Task<CommandResult> SendAsync(InstanceDescriptor descriptor, CommandRequest request, CancellationToken cancellationToken);
}
