/*
 * Declares a contract for querying the .NET version and the packs folder path for an execution
 * environment.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.Services;

public interface IDotNetInfoService
{
    Task<string> GetDotNetVersion(ExecutionEnvironment executionEnvironment);

    Task<string> GetDotNetPacksFolder(ExecutionEnvironment executionEnvironment);
}
