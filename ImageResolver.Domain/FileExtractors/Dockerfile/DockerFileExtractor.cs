/*
 * Finds Dockerfiles and build-argument settings files with no exclusion patterns, and returns
 * paths relative to the searched folder.
 */
namespace ImageResolver.Domain.FileExtractors.Dockerfile;

public interface IDockerFileExtractor
{
    List<string> ExtractDockerfiles(string baseDirectory);
    List<string> ExtractSettingsFiles(string baseDirectory);
}

/// <summary>Finds Dockerfiles (Dockerfile*) and the files that give their build arguments; paths relative to the folder.</summary>
public class DockerFileExtractor : IDockerFileExtractor
{
    public const string DockerfileName = "Dockerfile";
    public const string EnvFileName = ".env";
    public const string BuildArgumentsFileName = ".env_cxsca-container-build-args";

    /// <summary>
    /// A prefix match that ignores case: "dockerfile.dev" and "Dockerfile" match, "app.Dockerfile"
    /// does not.
    /// </summary>
    public List<string> ExtractDockerfiles(string baseDirectory) =>
        Relative(baseDirectory, FileSearch.Find(baseDirectory, name => name.StartsWith(DockerfileName, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The name must equal .env or the build-args file name exactly, case included, so ".ENV" or
    /// "prod.env" is skipped.
    /// </summary>
    public List<string> ExtractSettingsFiles(string baseDirectory) =>
        Relative(baseDirectory, FileSearch.Find(baseDirectory, name => name is EnvFileName or BuildArgumentsFileName));

    private static List<string> Relative(string baseDirectory, List<string> paths) =>
        paths.Select(path => Path.GetRelativePath(baseDirectory, path)).ToList();
}
