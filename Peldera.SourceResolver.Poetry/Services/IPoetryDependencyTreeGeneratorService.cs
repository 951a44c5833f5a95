/*
 * Contract for producing parsed, version-annotated tree rows for the Poetry project in a working
 * directory.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Poetry.Models;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryDependencyTreeGeneratorService
{
    Task<IReadOnlyCollection<PoetryTextTreeRow>> GenerateDependencyTree(string workingDirectory, ExecutionEnvironment executionEnvironment);
}
