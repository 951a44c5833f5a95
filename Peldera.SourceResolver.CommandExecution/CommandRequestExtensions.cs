/*
 * Builds one shell line from a request: each variable becomes export KEY='value'; with embedded
 * single quotes rewritten as '\'' and null values as '', then the command follows.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution;

public static class CommandRequestExtensions
{
    public static string InjectEnvironmentVariables(this CommandRequest request)
    {
        return request.EnvironmentVariables
            .EmptyIfNull()
            .Aggregate(new System.Text.StringBuilder(), (seed, env) =>
                seed.Append($"export {env.Key}='{env.Value?.Replace("'", "'\\''")}'; "))
            .Append(request.Command)
            .ToString();
    }
}
