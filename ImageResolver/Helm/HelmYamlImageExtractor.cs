/*
 * Reads images from Helm templates chart by chart. Templates are grouped under the nearest folder
 * above them that holds Chart.yaml, the chart's values are loaded once, and each template's image
 * lines are resolved against them. Templates with no such folder are dropped, and a failing chart
 * is logged before the loop moves on.
 */
using ImageResolver.Domain.FileExtractors.Helm;
using ImageResolver.Domain.Models;
using ImageResolver.Domain.Yaml;
using ImageResolver.Helm.Contracts;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.Helm;

/// <summary>The images of Helm charts' templates, with the chart's values put in.</summary>
public class HelmYamlImageExtractor : IYamlImageExtractor
{
    private readonly IValuesFileFinder _valuesFileFinder;
    private readonly IImageNameFinder _imageNameFinder;
    private readonly IExtendedLogger _logger;

    public HelmYamlImageExtractor(IValuesFileFinder valuesFileFinder, IImageNameFinder imageNameFinder, IExtendedLogger logger)
    {
        _valuesFileFinder = valuesFileFinder;
        _imageNameFinder = imageNameFinder;
        _logger = logger;
    }

    public string Name => "helm";

    public IEnumerable<YamlImage> ExtractImages(IEnumerable<string> files)
    {
        var images = new List<YamlImage>();

        foreach (var chart in files.GroupBy(FindChartDirectory).Where(chart => chart.Key != null))
        {
            try
            {
                var values = _valuesFileFinder.FindValues(chart.Key);
                images.AddRange(chart.SelectMany(template => _imageNameFinder.FindImages(File.ReadAllText(template), values)
                    .Select(image => new YamlImage { Image = image, Location = template, ImageOrigin = ImageOrigins.Helm })));
            }
            catch (Exception e)
            {
                _logger.Warning($"Could not read Helm chart {chart.Key}", e);
            }
        }

        return images;
    }

    private static string FindChartDirectory(string template)
    {
        // Walks upward until the root: for /r/app/templates/deploy.yaml it checks
        // /r/app/templates, then /r/app. The first folder with Chart.yaml wins, so a subchart's
        // templates belong to the subchart.
        for (var directory = Path.GetDirectoryName(template); directory != null; directory = Path.GetDirectoryName(directory))
        {
            if (File.Exists(Path.Combine(directory, HelmFileExtractor.ChartFileName)))
            {
                return directory;
            }
        }

        return null;
    }
}
