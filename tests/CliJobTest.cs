/*
 * End-to-end test that runs the built fiddler-cli as a child process with HOME set to a fresh
 * temporary directory. That home is seeded with settings that enable the CLI and a cli-config.json
 * whose appPath is the built DesktopApp. The first dump therefore has to launch that app, which
 * writes the instance descriptor the test reads the pid from. The finally block kills that pid so
 * the launched app does not outlive the test.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Fiddler.Tests;

public class CliJobTest
{
    private static string Built(string project, string executable)
    {
        // tests/bin/<configuration>/<framework> sits four levels below the repository root.
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        // For a base directory of /r/tests/bin/Debug/net9.0, four parents give /r, and the result
        // is /r/FiddlerCli/bin/Debug/net9.0/fiddler-cli.
        return Path.Combine(output.Parent!.Parent!.Parent!.Parent!.FullName, project, "bin", output.Parent.Name, output.Name, executable);
    }

    private static async Task<(int ExitCode, string Stdout, string Stderr)> CliAsync(string home, string directory, params string[] args)
    {
        var start = new ProcessStartInfo(Built("FiddlerCli", "fiddler-cli")) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // On Unix the user profile folder comes from HOME, so the CLI reads and writes its
        // .fiddler files under the temporary home.
        start.Environment["HOME"] = home;
        using var process = Process.Start(start)!;
        // Both pipes are drained before waiting so a full pipe cannot block the child; WaitAsync
        // throws TimeoutException after 90 seconds.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(90));
        return (process.ExitCode, await stdout, await stderr);
    }

    [Fact]
    public async Task DumpStartsTheAppThenUnknownCommandsFail()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var work = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(home, ".fiddler", "Settings"));
        File.WriteAllText(Path.Combine(home, ".fiddler", "Settings", "electron-settings.json"), "{\"enableCLI\": true}");
        File.WriteAllText(Path.Combine(home, ".fiddler", "cli-config.json"), JsonSerializer.Serialize(new { appPath = Built("stubs/DesktopApp", "DesktopApp") }));
        var instance = Path.Combine(home, ".fiddler", "fiddler-cli-instance.json");
        try
        {
            // The relative out.json is made absolute against the working directory, which is why
            // stdout must contain the full path under work.
            var dump = await CliAsync(home, work, "dump", "out.json", "--hidden");
            Assert.True(dump.ExitCode == 0, dump.Stderr);
            Assert.Contains(Path.Combine(work, "out.json"), dump.Stdout);
            Assert.True(File.Exists(Path.Combine(work, "out.json")));
            using var descriptor = JsonDocument.Parse(File.ReadAllText(instance));
            Assert.False(Process.GetProcessById(descriptor.RootElement.GetProperty("pid").GetInt32()).HasExited);

            // This second run reaches the app that is already running; the app leaves the command
            // unhandled, which yields exit code 1 and unknown_command.
            var unknown = await CliAsync(home, work, "frobnicate");
            Assert.Equal(1, unknown.ExitCode);
            Assert.Contains("errorCode: unknown_command", unknown.Stderr);
        }
        finally
        {
            if (File.Exists(instance))
            {
                using var descriptor = JsonDocument.Parse(File.ReadAllText(instance));
                // An ArgumentException means the process has already gone, so there is nothing to
                // kill.
                try { Process.GetProcessById(descriptor.RootElement.GetProperty("pid").GetInt32()).Kill(); }
                catch (ArgumentException) { }
            }
        }
    }
}
