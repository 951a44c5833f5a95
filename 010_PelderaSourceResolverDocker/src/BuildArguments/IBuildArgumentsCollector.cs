/*
 * Contract for collecting per-file build arguments and then returning the merged arguments for one
 * manifest path.
 */
namespace Peldera.SourceResolver.Docker.BuildArguments;

public interface IBuildArgumentsCollector
{
    IDictionary<string, IDictionary<string, string>> CollectArguments(string basePath, IEnumerable<string> relativePaths);
    IDictionary<string, string> GetBuildArguments(string relativeManifestPath);
    bool IsInitialized();
}
