/*
 * Contract for rewriting an image name given its path, and for collecting scan arguments from
 * resolve options.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Docker.BuildArguments;

public interface IBuildArgumentReplacementService
{
    string ReplaceImageName(string imageName, string imagePath);
    void CollectScanArguments(ResolveOptions options);
}
