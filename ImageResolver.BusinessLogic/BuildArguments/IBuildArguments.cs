/*
 * Two contracts around build arguments: one gathers argument maps from settings files under a base
 * folder and looks them up by a relative manifest path, the other puts them into image names.
 */
namespace ImageResolver.BusinessLogic.BuildArguments;

public interface IBuildArgumentsCollector
{
    IDictionary<string, IDictionary<string, string>> CollectArguments(string baseFolder, IList<string> settingsFiles);
    IDictionary<string, string> GetBuildArguments(string relativeManifestPath);
    bool IsInitialized();
}

public interface IBuildArgumentReplacementService
{
    void CollectScanArguments(string baseDirectory, IEnumerable<string> settingsFiles);
    string ReplaceImageName(string imageName, string imagePath);
}
