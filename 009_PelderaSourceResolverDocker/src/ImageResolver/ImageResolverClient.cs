/*
 * Runs the image-resolver CLI for a set of image references or Dockerfiles and returns the parsed
 * result. It returns an empty result without running anything when both inputs are null or the CLI
 * binary is missing. Otherwise it gathers proxy settings, a temporary output file and a cache
 * folder. The cache folder is a fresh one under the user temp path unless the scan arguments
 * supply one. It then builds the command with the generator, runs it, hands the CLI's log
 * directory to the log handler and reads the JSON output. The output file and any cache folder it
 * created are disposed in a finally block, whether the read succeeds or the exit code was
 * non-zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Docker.ImageResolver.CommandExecutor;
using Peldera.SourceResolver.Docker.ImageResolver.CommandGenerator;
using Peldera.SourceResolver.Docker.ImageResolver.LogHandler;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.PermissionsManagement;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using Newtonsoft.Json;
using Peldera.Infra;

namespace Peldera.SourceResolver.Docker.ImageResolver;

public sealed class ImageResolverClient : IImageResolverClient
{
    private readonly IExtendedLogger _logger;
    private readonly IImageResolverCommandExecutor _imageResolverCommandExecutor;
    private readonly IClientProxyService _clientProxyService;
    private readonly IImageResolverCommandGenerator _imageResolverCommandGenerator;
    private readonly IFileSystem _fileSystem;
    private readonly IScanArguments _scanArguments;
    private readonly IImageResolverLogHandler _logHandler;
    private readonly IUserContext _userContext;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPermissionsManager _permissionsManager;

    public ImageResolverClient(IExtendedLogger logger,
                               IImageResolverCommandExecutor imageResolverCommandExecutor,
                               IUserContextProvider userContextProvider,
                               IClientProxyService clientProxyService,
                               IImageResolverCommandGenerator imageResolverCommandGenerator,
                               IFileSystem fileSystem,
                               IScanArgumentsProvider scanArgumentsProvider,
                               IImageResolverLogHandler logHandler,
                               IOperatingSystemProvider operatingSystemProvider,
                               IPermissionsManager permissionsManager)
    {
        _logger = logger;
        _imageResolverCommandExecutor = imageResolverCommandExecutor;
        _clientProxyService = clientProxyService;
        _imageResolverCommandGenerator = imageResolverCommandGenerator;
        _fileSystem = fileSystem;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logHandler = logHandler;
        _userContext = userContextProvider.GetUserContext();
        _operatingSystemProvider = operatingSystemProvider;
        _permissionsManager = permissionsManager;
    }

    public async Task<ContainerResolutionResult> Resolve(string baseDirectory, string scanId, string tenantId, IEnumerable<string> images = null, IEnumerable<string> dockerFiles = null, IEnumerable<string> settingsFiles = null)
    {
        var containerResolutionResult = new ContainerResolutionResult();
        if (images == null && dockerFiles == null)
        {
            // A fresh empty ContainerResolutionResult is returned rather than null.
            return containerResolutionResult;
        }

        if (!_imageResolverCommandExecutor.IsImageResolverCliExists())
        {
            _logger.Warning("image-resolver CLI is not available, image-resolution ignored.");
            _logger.Debug($"image-resolver CLI not found at path {_imageResolverCommandGenerator.ExecutablePath}.");
            return containerResolutionResult;
        }

        Proxy proxy = null;
        // GetClientProxy only decides whether to look further. The values passed on come from
        // GetProxyVariables, and the generator still drops them unless all four fields are set.
        if (_clientProxyService.GetClientProxy() != null)
        {
            proxy = _clientProxyService.GetProxyVariables();
        }

        var outputFilePath = _userContext.GetTempFilePath();
        // Deletion runs in the finally block below; the FileExists check keeps cleanup from
        // failing when the CLI never wrote the file.
        var disposableOutputFilePath = new Disposable(() =>
        {
            if (_fileSystem.FileExists(outputFilePath))
                _fileSystem.DeleteFile(outputFilePath);
        }, _logger);

        DisposableFolder disposableCacheFolderPath = null;
        string cacheFolderPath = _scanArguments.ContainersImagesCachePath;
        if (cacheFolderPath.IsNullOrEmpty())
        {
            // A new GUID folder gives each call its own cache. A cache path supplied through the
            // scan arguments is used as is and is never deleted here.
            cacheFolderPath = Path.Combine(_userContext.GetUserTempPath(), Guid.NewGuid().ToString());
            // Only create the folder if the cache was not provided via arguments
            disposableCacheFolderPath = new DisposableFolder(cacheFolderPath, _logger, _operatingSystemProvider,
                _userContext, _permissionsManager).Create();
        }

        // A non-empty images list wins over Dockerfiles. When images is null, images?.Count() is
        // null and null > 0 is false, so that case takes the Dockerfile command.
        var command = images?.Count() > 0
            ? _imageResolverCommandGenerator.BuildImagesResolutionCommand(images, scanId, tenantId, outputFilePath, cacheFolderPath, proxy)
            : _imageResolverCommandGenerator.BuildDockerFilesResolutionCommand(baseDirectory, scanId, tenantId, outputFilePath, dockerFiles, settingsFiles, proxy, cacheFolderPath);

        var imageResolverResult = await _imageResolverCommandExecutor.InvokeCli(command);

        // Logs are collected whenever the CLI returned a result, including non-zero exit codes, so
        // failed runs still have their logs handled.
        if (imageResolverResult != null)
        {
            var logsDirectory = _imageResolverCommandGenerator.GetLogsDirectory();
            _logHandler.CollectLogFiles(logsDirectory);
        }

        try
        {
            // A null result skips this check and goes straight to reading the output file.
            if (imageResolverResult != null && imageResolverResult.ExitCode != 0)
            {
                _logger.Warning($"ImageResolverCli dependency resolution step has failed with exit code {imageResolverResult.ExitCode}, output error: {imageResolverResult.Error}");
                return containerResolutionResult;
            }

            containerResolutionResult = await ReadContainerResolutionResult(outputFilePath);
            return containerResolutionResult;
        }
        finally
        {
            disposableOutputFilePath.Dispose();
            disposableCacheFolderPath?.Dispose();
        }
    }

    /// <summary>
    /// Any read or parse failure, including a missing output file, is rethrown as
    /// JsonSerializationException carrying the path and the original exception. Output holding the
    /// JSON literal null deserializes to null, which is passed on.
    /// </summary>
    private async Task<ContainerResolutionResult> ReadContainerResolutionResult(string outputFilePath)
    {
        ContainerResolutionResult resolutionResult;
        try
        {
            var jsonContent = await _fileSystem.ReadFileAsync(outputFilePath);
            _logger.Debug($"Response data from image-resolver cli: {jsonContent}");
            resolutionResult = JsonConvert.DeserializeObject<ContainerResolutionResult>(jsonContent);
        }
        catch (Exception ex)
        {
            throw new JsonSerializationException("Could not deserialize the resolved containers from " + outputFilePath, ex);
        }

        return resolutionResult;
    }
}
