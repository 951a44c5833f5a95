/*
 * Declares two ways to handle image input under a base directory: returning image paths, or
 * resolving it asynchronously for a scan and tenant into a ContainerResolution.
 */
using ImageResolver.Domain;
using ImageResolver.Domain.Models;

namespace ImageResolver.ResolutionResultFormatHandler;

public interface IResolutionResultFormatHandler
{
    List<ImagePath> HandleInput(string baseDirectory, IEnumerable<string> images, InputFilesToScan filesToScan);
    Task<ContainerResolution> HandleInputAndResolve(string scanId, string tenantId, string baseDirectory, IEnumerable<string> images, InputFilesToScan filesToScan);
}
