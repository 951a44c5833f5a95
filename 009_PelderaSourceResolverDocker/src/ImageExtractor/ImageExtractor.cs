/*
 * Reads a Dockerfile, finds each FROM instruction and turns it into a ContainerStage holding
 * registry, host, image name, tag and alias. The registry extractors are tried in descending
 * priority, and the first non-null answer is used. A FROM line that no extractor recognises aborts
 * the whole file with NotSupportedException. The image name and tag then go through the
 * build-argument replacement service, which the constructor primes with the resolve options before
 * any replacement can run. At the end, stages that only point at an earlier stage's alias are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Docker.BuildArguments;
using Peldera.SourceResolver.Docker.ImageExtractor.RegistryExtractor;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;

namespace Peldera.SourceResolver.Docker.ImageExtractor;

public sealed class ImageExtractor : IImageExtractor
{
    private readonly IFileSystem _fileSystem;
    private readonly IBuildArgumentReplacementService _buildArgumentReplacementService;
    private readonly IEnumerable<IRepositoryExtractor> _repositoryExtractors;

    private const string  ImageNameKey = "image";
    private const string  VersionKey = "version";
    private const string  AliasKey = "alias";

    // from [platform flag][[alias]] | image[:tag|@digest] [[as name]]
    // http://man7.org/linux/man-pages/man1/docker-build.1.html
    private static readonly Regex ImageCommandRegex = new(@"^[#]{0}FROM\s+(?<image>[^\s:]+)(:(?<version>[^\s]+))?(\s+AS\s+(?<alias>(.*)))?",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    public ImageExtractor(IFileSystem fileSystem, IBuildArgumentReplacementService buildArgumentReplacementService, IDockerResolveOptionsProvider dockerResolveOptionsProvider, IEnumerable<IRepositoryExtractor> repositoryExtractors)
    {
        _fileSystem = fileSystem;
        _buildArgumentReplacementService = buildArgumentReplacementService;
        // OrderByDescending is deferred, so the ordering is applied again on each enumeration; the
        // extractor with the highest Priority is always asked first.
        _repositoryExtractors = repositoryExtractors.OrderByDescending(x => x.Priority);

        buildArgumentReplacementService.CollectScanArguments(dockerResolveOptionsProvider.GetDockerResolveOptions());
    }

    public ResolvedDockerImage ResolveDockerFile(string projectDirectory, string dockerFile)
    {

        var dockerFilePath = System.IO.Path.Combine(projectDirectory, dockerFile);
        var fileContent = _fileSystem.ReadFile(dockerFilePath);

        var stages = new List<ContainerStage>();
        // Multiline makes ^ match at every line start, and IgnoreCase accepts from/as in any case.
        // For "FROM node:18 AS build" the groups give image node, version 18 and alias build. For
        // "FROM ubuntu" the tag falls back to latest and the alias is empty.
        foreach(Match match in ImageCommandRegex.Matches(fileContent))
        {
            var imageName = match.Groups[ImageNameKey].Value.Trim();
            var imageTag = match.Groups[VersionKey].Success ? match.Groups[VersionKey].Value.Trim() : "latest";
            // Trim also strips the trailing carriage return that the alias group captures in CRLF
            // files, since . stops only at the newline.
            var alias = match.Groups[AliasKey].Success ? match.Groups[AliasKey].Value.Trim() : string.Empty;
            ContainerRegistryInfoDto containerRegistryInfo = null;

            // try to locate the supported registry extractor
            foreach (var extractor in _repositoryExtractors)
            {
                containerRegistryInfo = extractor.GetContainerRegistry(imageName);
                if (containerRegistryInfo is not null)
                {
                    break;
                }
            }

            if (containerRegistryInfo is null)
            {
                throw new NotSupportedException("Could not match a supported docker container registry");
            }

            // try to replace build arguments
            imageName = _buildArgumentReplacementService.ReplaceImageName(containerRegistryInfo.Image, dockerFile);
            imageTag = _buildArgumentReplacementService.ReplaceImageName(imageTag, dockerFile);
            // The stage takes the image name returned by the registry extractor after argument
            // replacement, not the raw regex match, so later filtering compares these processed
            // names.
            var stage = new ContainerStage(containerRegistryInfo.ContainerRegistry, containerRegistryInfo.Host, imageName, imageTag , alias);
            stages.Add(stage);
        }

        // Filter all stages that we didn't know how to parse the image
        stages = FilterResults(stages).ToList();

        return new ResolvedDockerImage(dockerFile, stages);
    }

    // Remove not determined images stages if exists
    private static IEnumerable<ContainerStage> FilterResults(IEnumerable<ContainerStage> stages)
    {
        // A stage is kept only when no stage's alias (Name) equals its ImageName, using the
        // ordinal, case-sensitive string compare; stages with an empty alias exclude nothing.
        // After "FROM golang AS build", a later "FROM build" is dropped while the golang stage
        // stays. Distinct relies on ContainerStage's own equality, and the sequence stays lazy
        // until the caller's ToList.
        var resolvedStages = stages.Distinct()
            .Where(r => stages.All(x => string.IsNullOrEmpty(x.Name) || r.ImageName != x.Name))
            .Select(x => new ContainerStage(x.ContainerRegistry, x.ContainerRegistryHost, x.ImageName, x.ImageTag, x.Name));

        return resolvedStages;
    }
}
