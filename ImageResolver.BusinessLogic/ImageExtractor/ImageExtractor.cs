/*
 * Turns Dockerfile text, or a built-image string, into a ResolvedDockerImage with one
 * ContainerStage per FROM line. ResolveDockerFile reads the file through IFileSystem and passes
 * its text to GetResolvedDockerImage. That method matches each FROM line and asks the repository
 * extractors, highest Priority first, for the registry that claims the image name. For Dockerfiles
 * only, it then runs build-argument replacement on the name and tag. FilterResults drops stages
 * that build on another stage's alias. An image name that no extractor recognises aborts the whole
 * call with NotSupportedException.
 */
using System.Text.RegularExpressions;
using ImageResolver.BusinessLogic.BuildArguments;
using ImageResolver.BusinessLogic.FileSystem;
using ImageResolver.BusinessLogic.ImageExtractor.RegistryExtractor;
using ImageResolver.Domain;
using ImageResolver.Domain.Registry;

namespace ImageResolver.BusinessLogic.ImageExtractor;

public sealed class ImageExtractor : IImageExtractor
{
    /// <summary>
    /// Multiline lets ^ anchor at every line start, and IgnoreCase also accepts "from". For
    /// example, "FROM node:18-alpine AS base" gives image "node", version "18-alpine" and alias
    /// "base". The image group stops at the first colon or whitespace, and the alias takes the rest
    /// of the line.
    /// </summary>
    private static readonly Regex ImageCommandRegex = new("^[#]{0}FROM\\s+(?<image>[^\\s:]+)(:(?<version>[^\\s]+))?(\\s+AS\\s+(?<alias>(.*)))?",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
    private const string ImageNameKey = "image";
    private const string VersionKey = "version";
    private const string AliasKey = "alias";
    private readonly IFileSystem _fileSystem;
    private readonly IBuildArgumentReplacementService _buildArgumentReplacementService;
    private readonly IEnumerable<IRepositoryExtractor> _repositoryExtractors;

    public ImageExtractor(IFileSystem fileSystem,
        IBuildArgumentReplacementService buildArgumentReplacementService,
        IEnumerable<IRepositoryExtractor> repositoryExtractors)
    {
        _fileSystem = fileSystem;
        _buildArgumentReplacementService = buildArgumentReplacementService;
        // OrderByDescending is deferred, so the ordering is applied again each time the sequence
        // is enumerated, which happens once per FROM match.
        _repositoryExtractors = repositoryExtractors.OrderByDescending(x => x.Priority);
    }
    
    public ResolvedDockerImage ResolveDockerFile(string projectDirectory, string dockerFile)
    {
        var dockerFilePath = Path.Combine(projectDirectory, dockerFile);
        var dockerInfoStr = _fileSystem.ReadFile(dockerFilePath);
        return GetResolvedDockerImage(dockerInfoStr, false, dockerFile);
    }

    public ResolvedDockerImage GetResolvedDockerFromBuiltImage(string builtImage)
    {
        return GetResolvedDockerImage(builtImage, true, "N/A");
    }

    private ResolvedDockerImage GetResolvedDockerImage(string matchingString, bool isLocalBuildImage, string dockerFilePath)
    {
        var stages = new List<ContainerStage>();
        foreach (Match match in ImageCommandRegex.Matches(matchingString))
        {
            var name = match.Groups[ImageNameKey].Value.Trim();
            // A FROM line without a tag, such as "FROM ubuntu", gets the tag "latest".
            var version = match.Groups[VersionKey].Success ? match.Groups[VersionKey].Value.Trim() : "latest";
            var alias = match.Groups[AliasKey].Success ? match.Groups[AliasKey].Value.Trim() : string.Empty;

            ContainerRegistryInfoDto? containerRegistry = null;
            // The first extractor in Priority order that returns a non-null registry wins, and the
            // rest are not asked.
            foreach (var repositoryExtractor in _repositoryExtractors)
            {
                containerRegistry = repositoryExtractor.GetContainerRegistry(name);
                if (containerRegistry != null)
                {
                    break;
                }
            }

            if (containerRegistry == null)
            {
                throw new NotSupportedException("Could not match a supported docker container registry");
            }

            // Built-image strings skip replacement and keep the name parsed from the text.
            // Dockerfiles take the name from the registry info and resolve build arguments in both
            // name and tag, keyed by the Dockerfile path.
            if (!isLocalBuildImage)
            {
                name = _buildArgumentReplacementService.ReplaceImageName(containerRegistry.Image, dockerFilePath);
                version = _buildArgumentReplacementService.ReplaceImageName(version, dockerFilePath);
            }
            
            var containerStage = new ContainerStage(containerRegistry.ContainerRegistry,
                containerRegistry.Host, name,
                version,
                alias);

            stages.Add(containerStage);
        }

        stages = FilterResults(stages).ToList();
        return new ResolvedDockerImage(dockerFilePath, stages);
    }

    /// <summary>
    /// After Distinct, keeps only stages whose image name is not the alias of any stage. So "FROM
    /// build" following "FROM golang AS build" is dropped. Each kept stage is then rebuilt as a new
    /// ContainerStage with the same field values.
    /// </summary>
    private static IEnumerable<ContainerStage> FilterResults(IList<ContainerStage> stages) =>
        stages.Distinct().Where(r => stages.All(x => r.ImageName != x.Name))
        .Select(x => new ContainerStage(x.ContainerRegistry, x.ContainerRegistryHost, x.ImageName, x.ImageTag, x.Name));
}
