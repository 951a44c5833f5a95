/*
 * Contract for rewriting a manifest and reinstalling its requirements one by one.
 */
namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public interface IGoModulesFallbackService
{
    Task ApplyFallbackSystem(string manifestFilePath, string originalFileContent);
}
