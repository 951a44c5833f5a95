namespace ImageResolver.Domain.Models;

public class ImagePath
{
    public string Image { get; set; }

    /// <summary>The file naming the image, relative to the scanned folder; empty for images given by the user.</summary>
    public string Path { get; set; }

    public string ImageOrigin { get; set; }
}

public static class ImageOrigins
{
    public const string Dockerfile = "Dockerfile";
    public const string DockerCompose = "docker-compose";
    public const string Helm = "helm";
    public const string UserInput = "user-input";
}
