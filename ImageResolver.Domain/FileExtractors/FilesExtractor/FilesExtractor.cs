/*
 * A facade over the three file finders that gives the scan its input files. Dockerfile and
 * settings lists come back relative to the base folder, while compose and Helm lists keep full
 * paths and honour exclusion patterns. The Dockerfile searches take no patterns, so exclusions
 * never drop a Dockerfile or a settings file.
 */
using System.Text.RegularExpressions;
using ImageResolver.Domain.FileExtractors.DockerCompose;
using ImageResolver.Domain.FileExtractors.Dockerfile;
using ImageResolver.Domain.FileExtractors.Helm;

namespace ImageResolver.Domain.FileExtractors.FilesExtractor;

public interface IFilesExtractor
{
    List<string> ExtractDockerfilesPaths(string baseDirectory);

    /// <summary>The files build arguments are read from: Dockerfiles (ARG defaults), .env and the build-args settings file.</summary>
    List<string> ExtractDockerfilesEnvPaths(string baseDirectory);

    List<string> ExtractDockerComposeFilesPaths(string baseDirectory, List<Regex> exclude);
    List<string> ExtractHelmTemplateFilePaths(string baseDirectory, List<Regex> exclude);
}

public class FilesExtractor : IFilesExtractor
{
    private readonly IDockerFileExtractor _dockerFileExtractor;
    private readonly IDockerComposeFileExtractor _dockerComposeFileExtractor;
    private readonly IHelmFileExtractor _helmFileExtractor;

    public FilesExtractor(IDockerFileExtractor dockerFileExtractor, IDockerComposeFileExtractor dockerComposeFileExtractor,
        IHelmFileExtractor helmFileExtractor)
    {
        _dockerFileExtractor = dockerFileExtractor;
        _dockerComposeFileExtractor = dockerComposeFileExtractor;
        _helmFileExtractor = helmFileExtractor;
    }

    public List<string> ExtractDockerfilesPaths(string baseDirectory) => _dockerFileExtractor.ExtractDockerfiles(baseDirectory);

    /// <summary>
    /// Dockerfiles come first, then .env and build-args files, and each part is sorted on its own.
    /// The Dockerfile search runs again here, so calling both Dockerfile methods walks the tree for
    /// Dockerfiles twice.
    /// </summary>
    public List<string> ExtractDockerfilesEnvPaths(string baseDirectory) =>
        _dockerFileExtractor.ExtractDockerfiles(baseDirectory).Concat(_dockerFileExtractor.ExtractSettingsFiles(baseDirectory)).ToList();

    public List<string> ExtractDockerComposeFilesPaths(string baseDirectory, List<Regex> exclude) =>
        _dockerComposeFileExtractor.ExtractDockerComposeFiles(baseDirectory, exclude);

    public List<string> ExtractHelmTemplateFilePaths(string baseDirectory, List<Regex> exclude) =>
        _helmFileExtractor.ExtractTemplateFiles(baseDirectory, exclude);
}
