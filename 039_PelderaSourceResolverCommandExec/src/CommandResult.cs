/*
 * Holds a finished command's output, error text and exit code, with Success fixed at construction
 * as exit code zero; the parameterless and output-only constructors use exit code 0, so they
 * report success.
 */
namespace Peldera.SourceResolver.CommandExecution
{
    public sealed class CommandResult
    {
        public CommandResult() : this(string.Empty, string.Empty, 0)
        {
        }

        public CommandResult(string output, string error, int exitCode)
        {
            Output = output;
            Error = error;
            ExitCode = exitCode;

            Success = exitCode == 0;
        }
        
        public CommandResult(string output) : this()
        {
            Output = output;
        }

        public bool Success { get; }
        public int ExitCode { get; }
        public string Error { get; }
        public string Output { get; }
    }
}
