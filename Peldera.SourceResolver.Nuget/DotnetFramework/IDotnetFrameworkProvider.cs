/*
 * Supplies the dotnet execution environment for a file, given its base directory and relative
 * path.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.DotnetFramework;

public interface IDotnetFrameworkProvider
{
    Task<ExecutionEnvironment> GetDotnetEnvironment(string baseDirectory, string relativePath);
}
