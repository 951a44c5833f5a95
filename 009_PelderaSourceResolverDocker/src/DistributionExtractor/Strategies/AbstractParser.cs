/*
 * Base for parsers that read one release file out of a layer tar and take the distribution name
 * and version from it with two regexes supplied by subclasses. ParseDistribution throws
 * FileNotFoundException when the file is missing or empty and InvalidOsFileException when either
 * regex fails. The shown caller treats both as a signal to try the next parser.
 */
using System.Text.RegularExpressions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Docker.DistributionExtractor.Strategies;

public abstract class AbstractParser : IDistributionFileParser
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    protected abstract Regex DistributionRegex { get; }
    protected abstract Regex VersionRegex { get; }
    protected abstract string TargetFile { get; }

    protected AbstractParser(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>
    /// The class name returned here is what FileSystemDistributionExtractor uses to drop duplicate
    /// parsers.
    /// </summary>
    public override string ToString() => GetType().Name;

    public DistributionDto? ParseDistribution(string layerPath)
    {
        var fileContent = _fileSystem.GetFileFromTar(layerPath, TargetFile);
        if (string.IsNullOrEmpty(fileContent))
        {
            throw new FileNotFoundException($"Could not find {TargetFile} in {layerPath}");
        }
        
        var distributionMatch = DistributionRegex.Match(fileContent);
        var versionMatch = VersionRegex.Match(fileContent);
        
        if (!distributionMatch.Success || !versionMatch.Success)
        {
            throw new InvalidOsFileException("Invalid " + TargetFile + " file found in " + layerPath);
        }
        
        // Takes capture group 1 and trims double quotes from both ends, so ID="ubuntu" gives
        // ubuntu.
        var distribution = distributionMatch.Groups[1].Value.Trim('"');
        var version = versionMatch.Groups[1].Value.Trim('"');

        var distributionDto = new DistributionDto(distribution, version);
        _logger.Debug($"Found distribution {distributionDto}");

        return distributionDto;
    }
}
