/*
 * Declares image extraction from a project folder into image paths, and an async form that also
 * resolves packages for a scan model.
 */
using ImageResolver.Domain.Models;
using ImageResolver.Domain.ScaResolver;

namespace ImageResolver;

public interface IImageSourceCodeResolver
{
    Task<ImagesSourceCodeResolverResponse> ExtractImagesAndResolvePackages(SourceCodeScanModel input);
    List<ImagePath> ExtractImages(string projectFolderPath, InputFilesToScan inputFilesToScan, List<string> images);
}
