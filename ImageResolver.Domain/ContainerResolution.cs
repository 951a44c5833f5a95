using ImageResolver.Domain.Models;

namespace ImageResolver.Domain;

/// <summary>
/// The images found in a scanned folder (and given by the user) with the packages installed in each; saved with
/// --containers-result-path and uploaded as .cxsca-container-results.json.
/// </summary>
public class ContainerResolution
{
    public List<ContainerImage> ContainerImages { get; set; } = new();
    public List<ContainerPackage> ContainerPackages { get; set; } = new();
}

public class ContainerImage
{
    public string ImageName { get; set; }
    public string ImageTag { get; set; }
    public string ImageId { get; set; }
    public string Distribution { get; set; }
    public List<string> Layers { get; set; } = new();
    public List<ImagePath> ImageLocations { get; set; } = new();
}

public class ContainerPackage
{
    public string ImageId { get; set; }
    public string Type { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public string Distribution { get; set; }
    public string SourcePackageName { get; set; }
    public string SourcePackageVersion { get; set; }
    public List<string> Licenses { get; set; } = new();
    public List<string> LayerIds { get; set; } = new();
}
