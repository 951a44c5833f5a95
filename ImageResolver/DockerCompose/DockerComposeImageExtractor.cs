/*
 * Pulls image names out of docker-compose files. Each file is parsed on its own and only its first
 * YAML document is read. A file that fails to read or parse is logged as a warning and contributes
 * nothing, so one bad file does not stop the rest.
 */
using ImageResolver.Domain.Models;
using ImageResolver.Domain.Yaml;
using Peldera.Logging.Abstractions.Interfaces;
using YamlDotNet.RepresentationModel;

namespace ImageResolver.DockerCompose;

/// <summary>The images of a docker-compose file: services.*.image.</summary>
public class DockerComposeImageExtractor : IYamlImageExtractor
{
    private readonly IExtendedLogger _logger;

    public DockerComposeImageExtractor(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public string Name => "docker-compose";

    public IEnumerable<YamlImage> ExtractImages(IEnumerable<string> files) => files.SelectMany(ExtractFileImages).ToList();

    private IEnumerable<YamlImage> ExtractFileImages(string file)
    {
        try
        {
            var yaml = new YamlStream();
            yaml.Load(new StringReader(File.ReadAllText(file)));

            // A root that is not a mapping, or a services entry that is missing or is not a
            // mapping, gives no images.
            if (yaml.Documents.FirstOrDefault()?.RootNode is not YamlMappingNode root ||
                !root.Children.TryGetValue(new YamlScalarNode("services"), out var services) || services is not YamlMappingNode serviceNodes)
            {
                return Enumerable.Empty<YamlImage>();
            }

            // Services with no image key, such as build-only ones, or with a non-scalar image are
            // skipped. The ToList runs inside the try so that errors during enumeration are caught
            // here.
            return serviceNodes.Children.Values.OfType<YamlMappingNode>()
                .Select(service => service.Children.TryGetValue(new YamlScalarNode("image"), out var image) ? (image as YamlScalarNode)?.Value : null)
                .Where(image => !string.IsNullOrWhiteSpace(image))
                .Select(image => new YamlImage { Image = image, Location = file, ImageOrigin = ImageOrigins.DockerCompose })
                .ToList();
        }
        catch (Exception e)
        {
            _logger.Warning($"Could not read docker-compose file {file}", e);
            return Enumerable.Empty<YamlImage>();
        }
    }
}
