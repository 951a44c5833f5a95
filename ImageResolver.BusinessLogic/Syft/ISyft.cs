/*
 * Contracts for running syft: checking that it is installed in a working directory, running one
 * command against an image (optionally pulling it and capturing output), and building a
 * ContainerResolution from a list of images.
 */
using ImageResolver.Domain;
using ImageResolver.Domain.Models;
using Peldera.CommandLineExecution.Abstractions;

namespace ImageResolver.BusinessLogic.Syft;

public interface ISyftImageResolver
{
    bool IsSyftInstalled(string workingDirectory);

    Task<ContainerResolution> GetContainerResolutionFromBuiltImages(List<ImagePath> images, string cacheDir, string scanId,
        string tenantId, string outputFilePath);
}

public interface ISyftCommandExecuter
{
    ProcessOutput ExecuteSyftCommand(string workingDirectory, string args, string image, bool retrieveOutput = false, bool pullImage = true);
    bool IsSyftInstalled(string workingDirectory);
}
