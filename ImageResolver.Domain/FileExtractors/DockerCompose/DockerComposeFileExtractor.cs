/*
 * Finds compose files anywhere under a folder, leaving out any whose relative path or name matches
 * one of the exclusion patterns.
 */
using System.Text.RegularExpressions;

namespace ImageResolver.Domain.FileExtractors.DockerCompose;

public interface IDockerComposeFileExtractor
{
    List<string> ExtractDockerComposeFiles(string baseDirectory, List<Regex> exclude);
}

/// <summary>Finds docker-compose*.yml/yaml and compose.yml/yaml files; full paths.</summary>
public class DockerComposeFileExtractor : IDockerComposeFileExtractor
{
    /// <summary>
    /// Case-insensitive: "docker-compose.override.yml" and "Compose.YAML" match, but
    /// "my-compose.yml" does not, since the name must begin the string.
    /// </summary>
    private static readonly Regex ComposeFileName = new(@"^(docker-compose.*|compose)\.ya?ml$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public List<string> ExtractDockerComposeFiles(string baseDirectory, List<Regex> exclude) =>
        FileSearch.Find(baseDirectory, ComposeFileName.IsMatch, exclude);
}
