/*
 * Runs a program synchronously with both streams redirected, the caller's variables laid over the
 * inherited environment, and the program looked up in the caller's PATH first. It waits up to the
 * timeout in minutes. When that is exceeded it kills the whole process tree and throws
 * TimeoutException; otherwise it returns the exit code with only the streams the capture flags
 * keep.
 */
using System.Diagnostics;
using Peldera.CommandLineExecution.Abstractions;

namespace Peldera.CommandLineExecution.Implementations;

public class LocalCommandLineService : ICommandLineService
{
    public ProcessOutput ExecuteProcess(string workingDirectory, string fileName, string arguments, ProcessCapture capture,
        IDictionary<string, string> environmentVariables, int timeout = 10)
    {
        var startInfo = new ProcessStartInfo(ResolveFile(fileName, environmentVariables), arguments)
        {
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        // A null map adds nothing to the environment.
        foreach (var (key, value) in environmentVariables ?? new Dictionary<string, string>())
        {
            startInfo.Environment[key] = value;
        }

        using var process = Process.Start(startInfo)!;
        // Both streams are drained before waiting, so a child that fills a pipe buffer cannot
        // stall while the parent waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();

        if (!process.WaitForExit(TimeSpan.FromMinutes(timeout)))
        {
            process.Kill(true);
            throw new TimeoutException($"{fileName} {arguments} did not finish within {timeout} minutes");
        }

        return new ProcessOutput
        {
            ExitCode = process.ExitCode,
            Output = capture.Output ? output.Result : string.Empty,
            Error = capture.Error ? error.Result : string.Empty
        };
    }

    // Process.Start looks a bare name up in this process's PATH; the caller's PATH decides instead.
    private static string ResolveFile(string fileName, IDictionary<string, string>? environmentVariables)
    {
        if (fileName.Contains(Path.DirectorySeparatorChar) || environmentVariables is null ||
            !environmentVariables.TryGetValue("PATH", out var path) || string.IsNullOrEmpty(path))
        {
            return fileName;
        }

        // With PATH holding /opt/n/bin and then /usr/bin, npm tries /opt/n/bin/npm, then
        // /usr/bin/npm, then falls back to the bare name npm.
        return path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                   .Select(directory => Path.Combine(directory, fileName))
                   .FirstOrDefault(File.Exists) ?? fileName;
    }
}
