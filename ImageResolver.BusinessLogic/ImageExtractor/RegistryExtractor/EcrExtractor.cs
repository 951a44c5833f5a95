/*
 * Recognises Amazon ECR image references and splits them at the first slash into registry host and
 * image name; any other image yields null. Its priority value is 2.
 */
using System.Text.RegularExpressions;
using ImageResolver.Domain.Registry;

namespace ImageResolver.BusinessLogic.ImageExtractor.RegistryExtractor;

public sealed class EcrExtractor : IRepositoryExtractor
{
    /// <summary>
    /// The host must be twelve digits, then dkr.ecr, then a region such as us-east-1 (two letters,
    /// four to nine letters, one digit), then amazonaws.com.
    /// </summary>
    private static readonly Regex AwsEcrRepositoryRegex = new(@"^[0-9]{12}\.dkr\.ecr\.[a-z]{2}\-[a-z]{4,9}\-[0-9]{1}\.amazonaws\.com(((\/){1}(.*))?)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
    
    public int Priority => 2;

    public ContainerRegistryInfoDto? GetContainerRegistry(string image)
    {
        if (!AwsEcrRepositoryRegex.IsMatch(image))
        {
            return null;
        }

        // Example: "123456789012.dkr.ecr.us-east-1.amazonaws.com/app:1" gives registry
        // "123456789012.dkr.ecr.us-east-1.amazonaws.com" and image "app:1".
        var registry = image[..image.IndexOf('/')];
        var imageName = image[(image.IndexOf('/') + 1)..];
        
        return new ContainerRegistryInfoDto(ContainerRegistry.ECR, imageName, registry);
    }
}
