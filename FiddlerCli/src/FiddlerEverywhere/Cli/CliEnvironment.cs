/*
 * Gives the CLI its access to the operating system: home and working directories, the system
 * clock, file reads, process liveness checks, cancellable delays and launching the desktop app.
 * StartApp ties the static helpers together. It resolves the CLI's own executable through links
 * and picks the platform. On Linux it reads ~/.fiddler/cli-config.json. It then derives and checks
 * the app path and starts the app with the platform's launch command. The static helpers take
 * every input as a parameter, so they can be called without touching the real environment.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Security;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace FiddlerEverywhere.Cli;

public sealed class CliEnvironment : ICliEnvironment
{
    public string HomeDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string CurrentDirectory => Environment.CurrentDirectory;
    public TimeProvider TimeProvider => TimeProvider.System;

    /// <summary>
    /// Only a missing file or missing directory turns into null; other I/O errors, such as denied
    /// access, propagate to the caller.
    /// </summary>
    public string? ReadFile(string path)
    {
        try { return File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// An ArgumentException means no process has that id. A Win32Exception means the process exists
    /// but could not be inspected, so it counts as alive.
    /// </summary>
    public bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (Win32Exception)
        {
            return true;
        }
    }

    public void StartApp(bool hidden)
    {
        // ResolveLinkTarget follows a chain of links to the final target and returns null for a
        // plain file, which falls back to the path itself.
        var executable = ResolveExecutablePath(
            Environment.ProcessPath ?? throw new InvalidOperationException("Could not locate the fiddler-cli executable."),
            path => new FileInfo(path).ResolveLinkTarget(returnFinalTarget: true)?.FullName);
        var platform = OperatingSystem.IsWindows() ? CliPlatform.Windows : OperatingSystem.IsMacOS() ? CliPlatform.MacOS : CliPlatform.Linux;
        // Only Linux needs the config file; on Windows and macOS the app path is derived from
        // where the CLI sits.
        var linuxConfig = platform == CliPlatform.Linux
            ? ReadFile(Path.Combine(HomeDirectory, ".fiddler", "cli-config.json"))
            : null;
        var app = ResolveAppPath(platform, executable, linuxConfig);
        if (!File.Exists(app))
            throw new InvalidOperationException($"Could not find Fiddler Everywhere at '{app}'. Start or reinstall Fiddler Everywhere.");
        if (platform == CliPlatform.Linux && !File.Exists("/usr/bin/setsid"))
            throw new InvalidOperationException("Could not launch Fiddler Everywhere detached: /usr/bin/setsid is missing.");
        // The variable is set on this process so that the launched app inherits it.
        if (platform == CliPlatform.Windows)
            Environment.SetEnvironmentVariable("ELECTRON_NO_ATTACH_CONSOLE", "1");

        // The returned handle is disposed at once; the CLI does not wait for the app.
        using var _ = Process.Start(CreateLaunchInfo(platform, app, hidden)) ??
            throw new InvalidOperationException("Could not launch Fiddler Everywhere.");
    }

    public async Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Task.Delay counts whole milliseconds and can wake a fraction early; the client's startup
        // window would then stay open by a sliver and get a request with no time left to answer.
        var start = TimeProvider.GetTimestamp();
        // Example: for 100 ms, a wake at 99.6 ms leaves 0.4 ms, which Ceiling rounds up to a
        // further 1 ms wait rather than zero.
        for (var left = delay; left > TimeSpan.Zero; left = delay - TimeProvider.GetElapsedTime(start))
            await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(left.TotalMilliseconds)), cancellationToken);
    }

    /// <summary>
    /// Path.GetFullPath normalises the result, including a relative path when there is no link to
    /// follow.
    /// </summary>
    public static string ResolveExecutablePath(string executable, Func<string, string?> resolveLink) =>
        Path.GetFullPath(resolveLink(executable) ?? executable);

    public static string ResolveAppPath(CliPlatform platform, string executable, string? linuxConfig)
    {
        var dir = Path.GetDirectoryName(executable) ??
            throw new InvalidOperationException("Could not locate the fiddler-cli directory.");
        // Example on Windows: a CLI directory of C:\X\a\b\c\d resolves to C:\X\Fiddler
        // Everywhere.exe. On macOS, four levels up is expected to reach the bundle's Contents
        // folder.
        if (platform == CliPlatform.Windows) return Path.GetFullPath(Path.Combine(dir, "..", "..", "..", "..", "Fiddler Everywhere.exe"));
        if (platform == CliPlatform.MacOS) return Path.GetFullPath(Path.Combine(dir, "..", "..", "..", "..", "MacOS", "Fiddler Everywhere"));
        try
        {
            // A null config parses as an empty object. That object, a non-object root, or an
            // empty, non-string or relative appPath all reach the "could not find appPath" error
            // below.
            using var json = JsonDocument.Parse(linuxConfig ?? "{}");
            if (json.RootElement.ValueKind == JsonValueKind.Object &&
                json.RootElement.TryGetProperty("appPath", out var appPath) &&
                appPath.ValueKind == JsonValueKind.String &&
                appPath.GetString() is { Length: > 0 } configuredPath &&
                Path.IsPathFullyQualified(configuredPath))
            {
                return configuredPath;
            }
        }
        catch (JsonException error)
        {
            // Malformed JSON gets its own message, with the parse error kept as the inner
            // exception.
            throw new InvalidOperationException("Could not parse ~/.fiddler/cli-config.json. Start Fiddler Everywhere to refresh it.", error);
        }
        throw new InvalidOperationException("Could not find appPath in ~/.fiddler/cli-config.json. Start Fiddler Everywhere to refresh it.");
    }

    public static ProcessStartInfo CreateLaunchInfo(CliPlatform platform, string app, bool hidden)
    {
        ProcessStartInfo psi;
        if (platform == CliPlatform.Windows)
        {
            psi = new ProcessStartInfo(app) { UseShellExecute = true };
        }
        else if (platform == CliPlatform.MacOS)
        {
            // Three levels up from .../B.app/Contents/MacOS/Fiddler Everywhere gives /B.app, the
            // bundle that open -a expects.
            var bundle = Path.GetFullPath(Path.Combine(app, "..", "..", ".."));
            psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("-a");
            psi.ArgumentList.Add(bundle);
            // Arguments after --args are passed to the app rather than read by open.
            psi.ArgumentList.Add("--args");
        }
        else
        {
            psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("-c");
            // "fiddler-cli" becomes $0 and the app path $1, so "$@" expands to the app plus any
            // --hidden. setsid runs it in a new session with all stdio sent to /dev/null.
            psi.ArgumentList.Add("exec /usr/bin/setsid \"$@\" </dev/null >/dev/null 2>&1");
            psi.ArgumentList.Add("fiddler-cli");
            psi.ArgumentList.Add(app);
        }
        // Appended last, so on macOS it follows --args and on Linux it lands inside "$@".
        if (hidden) psi.ArgumentList.Add("--hidden");
        return psi;
    }
}
