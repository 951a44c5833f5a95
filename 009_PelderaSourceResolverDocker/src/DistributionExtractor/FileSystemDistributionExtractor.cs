/*
 * Finds a layer's distribution by trying each registered file parser in turn and returning the
 * first result as lower-case name, colon, version. A missing target file is logged at debug level
 * and a malformed one as a warning, and then the next parser is tried. If no parser succeeds the
 * result is an empty string.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Docker.DistributionExtractor;

public sealed class FileSystemDistributionExtractor : IDistributionExtractor
{
    private readonly IEnumerable<IDistributionFileParser> _fileParsers;
    private readonly IExtendedLogger _logger;

    public FileSystemDistributionExtractor(IEnumerable<IDistributionFileParser> fileParsers,
        IExtendedLogger logger)
    {
        // Removes duplicates by ToString, which for AbstractParser subclasses is the class name,
        // so a parser type registered twice runs once, at its first position.
        _fileParsers = fileParsers.DistinctBy(x => x.ToString());
        _logger = logger;
    }

    public string GetDistribution(string layerPath)
    {
        // Null or empty paths return an empty string without trying any parser.
        if (string.IsNullOrEmpty(layerPath))
        {
            return string.Empty;
        }

        // The hash is used only in the log line.
        var layerHash = Path.GetFileNameWithoutExtension(layerPath);
        _logger.Debug("Start parsing layer " + layerHash);
        
        foreach (var parser in _fileParsers)
        {
            try
            {
                var dist = parser.ParseDistribution(layerPath);
                if (dist is not null)
                {
                    return FormatDistribution(dist);
                }
            }
            catch (FileNotFoundException ex)
            {
                _logger.Debug(ex.Message);
            }
            catch (InvalidOsFileException ex)
            {
                _logger.Warning(ex.Message, ex);
            }
        }
        
        _logger.Info("Could not find distribution for layer: " + layerPath);
        
        return string.Empty;
    }

    /// <summary>
    /// Example: Name "Ubuntu" and Version "22.04" give "ubuntu:22.04"; only the name is
    /// lower-cased.
    /// </summary>
    private static string FormatDistribution(DistributionDto dist) => dist.Name.ToLower() + ":" + dist.Version;
}
