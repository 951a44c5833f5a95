namespace ImageResolver.Domain.Yaml;

public interface IYamlImageExtractor
{
    /// <summary>"helm" or "docker-compose": the kind of files it reads.</summary>
    string Name { get; }

    IEnumerable<YamlImage> ExtractImages(IEnumerable<string> files);
}

public class YamlImage
{
    public string Image { get; set; }

    /// <summary>Full path of the file naming the image.</summary>
    public string Location { get; set; }

    public string ImageOrigin { get; set; }
}
