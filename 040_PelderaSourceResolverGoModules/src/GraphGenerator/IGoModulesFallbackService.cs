/*
 * Contract for rebuilding a manifest's requirements from its saved original text.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public interface IGoModulesFallbackService
{
    Task ApplyFallbackSystem(string manifestFilePath, string originalFileContent);
}
