/*
 * Describes one command to run: its working directory, trimmed command text, environment
 * variables, retry patterns and target execution environment. Every constructor chains to one of
 * two bodies that set ReadOutput to true and start RetryRules from the built-in connection-reset
 * pattern, with any caller-supplied rules appended after it. When no variables are given, an empty
 * dictionary is used. All properties stay settable, so these construction-time values can be
 * replaced later.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.CommandExecution
{
    public sealed class CommandRequest
    {
        public CommandRequest(string workingDirectory, string command, ExecutionEnvironments.ExecutionEnvironment executionEnvironment)
            : this(workingDirectory, command, new Dictionary<string, string>(), executionEnvironment)
        {
        }

        public CommandRequest(string workingDirectory, string command, IDictionary<string, string> environmentVariables, ExecutionEnvironments.ExecutionEnvironment executionEnvironment)
        {
            ReadOutput = true;
            // Trim dereferences the command, so a null command throws here rather than later.
            Command = command.Trim();
            WorkingDirectory = workingDirectory;
            EnvironmentVariables = environmentVariables;
            RetryRules = GetDefaultRules();
            ExecutionEnvironment = executionEnvironment;
        }

        public CommandRequest(string workingDirectory, string command, IEnumerable<Regex> retryRules, ExecutionEnvironments.ExecutionEnvironment executionEnvironment)
            : this(workingDirectory, command, retryRules, new Dictionary<string, string>(), executionEnvironment)
        {
        }

        private CommandRequest(string workingDirectory, string command, IEnumerable<Regex> retryRules, IDictionary<string, string> environmentVariables, ExecutionEnvironments.ExecutionEnvironment executionEnvironment)
        {
            ReadOutput = true;
            Command = command.Trim();
            WorkingDirectory = workingDirectory;
            EnvironmentVariables = environmentVariables;
            var rules = GetDefaultRules();
            // Caller rules follow the default one and duplicates are kept; a null sequence makes
            // List.AddRange throw.
            rules.AddRange(retryRules);
            RetryRules = rules;
            ExecutionEnvironment = executionEnvironment;
        }

        public bool Root { get; set; }
        public string Command { get; set; }
        public bool ReadOutput { get; set; }
        public ExecutionEnvironments.ExecutionEnvironment ExecutionEnvironment { get; set; }
        public string WorkingDirectory { get; set; }
        public IEnumerable<Regex> RetryRules { get; set; }
        public IDictionary<string, string> EnvironmentVariables { get; set; }

        private static List<Regex> GetDefaultRules()
        {
            // Returns a fresh list on each call, so rules added for one request never leak into
            // another; the pattern is case-insensitive and allows any whitespace run, matching
            // "connection   RESET".
            return new() { new Regex("(?i)Connection\\s+Reset") };
        }
    }
}
