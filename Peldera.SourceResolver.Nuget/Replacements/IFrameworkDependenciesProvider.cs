/*
 * Declares a contract for looking up framework dependencies for a .NET platform within an
 * execution environment, returned as a string-to-string dictionary. The useResources flag defaults
 * to true.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Nuget.TargetFramework;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.Replacements;

public interface IFrameworkDependenciesProvider
{
    Task<IDictionary<string, string>> GetFrameworkDependencies(
        DotNetPlatform dotNetPlatform,
        ExecutionEnvironment executionEnvironment,
        bool useResources = true);
}
