/*
 * Runs real shell commands through ICommandExecutor from the pipeline container. A command runs
 * under bash in the request's working directory, with scan and request variables, and returns
 * stdout, stderr and the exit code separately. A failure whose stderr matches a retry rule is run
 * again. The scan's cancellation token stops a long command.
 */
using System.Diagnostics;
using Autofac;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Xunit;

namespace ScaResolver.Tests.Pipeline;

public sealed class LocalCommandExecutorTests : IDisposable
{
    private readonly PipelineContainer _scan = new();

    public void Dispose() => _scan.Dispose();

    [Fact]
    public async Task Runs_the_command_through_bash_in_the_working_directory_with_the_scan_environment()
    {
        _scan.File("work/env.sh", "export GREETING=hello\n");
        _scan.Arguments.EnvironmentVariables["FROM_SCAN"] = "scan";
        _scan.StartScan();
        // source and $(...) need bash, tr proves the pipe ran, basename of $PWD proves the working
        // directory, and HOME on stderr must equal this process's HOME.
        var request = new CommandRequest(Path.Combine(_scan.Folder, "work"),
            "source env.sh && echo \"$GREETING $FROM_SCAN $FROM_REQUEST $(basename \"$PWD\")\" | tr a-z A-Z; echo \"home=$HOME\" >&2; exit 3",
            new Dictionary<string, string> { ["FROM_REQUEST"] = "request" }, ExecutionEnvironment.Default);

        var result = await _scan.Container.Resolve<ICommandExecutor>().ExecuteCommand(request);

        Assert.Equal("HELLO SCAN REQUEST WORK\n", result.Output);
        Assert.Equal($"home={Environment.GetEnvironmentVariable("HOME")}\n", result.Error);
        Assert.Equal(3, result.ExitCode);
        Assert.False(result.Success);
    }

    [Fact]
    public async Task Retries_a_failed_command_whose_error_matches_a_retry_rule()
    {
        _scan.StartScan();
        // The first run leaves a marker file and fails with a connection-reset message; the retry
        // finds the marker and succeeds, so the result is that of the second run.
        var request = new CommandRequest(_scan.Folder,
            "if [ -f tried ]; then echo done; else touch tried; echo 'Connection reset by peer' >&2; exit 1; fi",
            ExecutionEnvironment.Default);

        var result = await _scan.Container.Resolve<ICommandExecutor>().ExecuteCommand(request);

        Assert.True(result.Success);
        Assert.Equal("done\n", result.Output);
    }

    [Fact]
    public async Task A_command_running_past_the_scan_timeout_is_stopped_with_the_timeout_error()
    {
        _scan.StartScan();
        // A small value ends the scan token long before sleep 30 would finish; the 20-second check
        // shows the command was stopped rather than awaited.
        _scan.Container.Resolve<ICancellationTokenProvider>().SetScanCancellationToken(1);
        var watch = Stopwatch.StartNew();

        var result = await _scan.Container.Resolve<ICommandExecutor>().ExecuteCommand(
            new CommandRequest(_scan.Folder, "sleep 30", ExecutionEnvironment.Default),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.GetToolVersion));

        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));
        Assert.False(result.Success);
        Assert.Equal("Timeout limit exceeded for the command execution. Retrying...", result.Error);
    }
}
