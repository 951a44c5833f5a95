/*
 * Runs each request's command through bash via the process manager, with arguments and environment
 * adapted by the user context. A failed run is retried up to three attempts in all, but only while
 * a retry rule matches the output or error and the scan is not cancelled. A run that times out, or
 * whose scan is cancelled, kills its process tree and yields a result with TimeoutError and exit
 * code -1.
 */
using System.Diagnostics;
using System.Text;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.CommandExecution.Local;

/// <summary>
/// Runs a command on this machine through bash, in the request's working directory, with the
/// environment of the scan's user context.
/// </summary>
public sealed class LocalCommandExecutor : ICommandExecutor
{
    private const string Shell = "/bin/bash";
    private const int MaxAttempts = 3;
    private const string TimeoutError = "Timeout limit exceeded for the command execution. Retrying...";

    private readonly IProcessManager _processManager;
    private readonly IUserContextProvider _userContextProvider;
    private readonly ICancellationTokenProvider _cancellationTokenProvider;

    public LocalCommandExecutor(IProcessManager processManager, IUserContextProvider userContextProvider,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _processManager = processManager;
        _userContextProvider = userContextProvider;
        _cancellationTokenProvider = cancellationTokenProvider;
    }

    public Task<CommandResult> ExecuteCommandAndReadOutputFile(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null) =>
        ExecuteCommand(request, commandExecutionTimeout);

    public async Task<bool> IsCommandSuccessfullyExecuted(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null) =>
        (await ExecuteCommand(request, commandExecutionTimeout)).Success;

    public async Task<CommandResult> ExecuteCommand(CommandRequest request, CommandExecutionTimeout? commandExecutionTimeout = null)
    {
        // Without an explicit timeout the default timeout type applies.
        var timeout = commandExecutionTimeout ?? new CommandExecutionTimeout(CommandExecutionTimeoutType.Default);
        var scanToken = _cancellationTokenProvider.GetScanCancellationToken().ScanCombinedCancellationToken;
        CommandResult result;
        var attempt = 0;
        // Worked example: a failing run whose error matches a rule is retried on attempts 2 and 3,
        // and the third result is returned whatever it is. Without a matching rule, the first
        // failure is returned at once.
        do
        {
            result = await Run(request, timeout, scanToken);
        } while (++attempt < MaxAttempts && !result.Success && !scanToken.IsCancellationRequested &&
                 request.RetryRules.Any(rule => rule.IsMatch(result.Output) || rule.IsMatch(result.Error)));

        return result;
    }

    private async Task<CommandResult> Run(CommandRequest request, CommandExecutionTimeout timeout, CancellationToken scanToken)
    {
        var (processName, args, environmentVariables) = _userContextProvider.GetUserContext()
            .AdaptExecutionParams(Shell, "-c " + QuoteArgument(request.Command), request.EnvironmentVariables);

        using var process = _processManager.ExecuteProcess(request.WorkingDirectory, processName, args, environmentVariables);
        // Both streams are read as soon as the process starts, so a full pipe buffer cannot stall
        // the process before it exits.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);

        // Linking to the scan token means that cancelling the scan also ends the wait, and that
        // case also returns TimeoutError.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(scanToken);
        timeoutSource.CancelAfter(TimeSpan.FromSeconds(timeout.TimeoutInSeconds));
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException)
        {
            // Killing the whole tree stops the children bash started. The second wait makes sure
            // the process has exited before its output is collected.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(CancellationToken.None);
            return new CommandResult(await output, TimeoutError, -1);
        }

        return new CommandResult(await output, await error, process.ExitCode);
    }

    // One argument in the form ProcessStartInfo.Arguments splits back into the same text.
    private static string QuoteArgument(string value)
    {
        // Worked example: a"b becomes "a\"b". A trailing backslash is doubled, so x\ becomes "x\\"
        // and the backslash does not escape the closing quote.
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // Backslashes before a quote are doubled and one more is added to escape the quote.
            // Backslashes before other characters stay as they are.
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }

        return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }
}
