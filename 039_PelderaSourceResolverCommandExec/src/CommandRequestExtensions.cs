/*
 * Builds one shell line that exports each environment variable before the command, so {A: "x y"}
 * with command "ls" gives "export A='x y'; ls".
 */
using System.Linq;
using System.Text;
using Peldera.Infra;

namespace Peldera.SourceResolver.CommandExecution;

public static class CommandRequestExtensions
{
    public static string InjectEnvironmentVariables(this CommandRequest request)
    {
        var envs = request.EnvironmentVariables.EmptyIfNull()
            .Aggregate(new StringBuilder(),
                (seed, env) => seed.Append($"export {env.Key}={QuoteShellValue(env.Value)}; "));
        
        return envs.Append(request.Command).ToString();
    }

    private static string QuoteShellValue(string value)
    {
        // An embedded quote closes, escapes and reopens the quoting, so it's becomes 'it'\''s';
        // null becomes ''.
        return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
    }
}
