/*
 * Sets up Bower configuration before dependency resolution; restoring the original state
 * afterwards is synchronous.
 */
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Bower.DependencyResolution;

public interface IBowerConfigHandler
{
    Task PrepareDependencyResolution(string workingDirectory, string configFilePath);
    void RestoreOriginalState(string workingDirectory, string configFilePath);
}
