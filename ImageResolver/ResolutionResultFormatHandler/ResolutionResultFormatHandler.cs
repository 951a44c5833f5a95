/*
 * Gathers container image references from Dockerfiles, settings files and docker-compose or helm
 * YAML, and can resolve them with Syft. HandleInput uses the file lists the caller supplies, or
 * finds the files under the base directory when a list is null. It asks the offline resolver for
 * images with their paths and then appends YAML images with paths relative to the base.
 * HandleInputAndResolve checks for Syft first, then runs HandleInput, and gives Syft a fresh
 * temporary folder that is removed in the finally block. YAML failures are logged and yield no
 * YAML images, while other failures are wrapped in ImageResolutionException.
 */
using ImageResolver.BusinessLogic;
using ImageResolver.Domain;
using ImageResolver.Domain.FileExtractors.FilesExtractor;
using ImageResolver.Domain.Models;
using Peldera.Logging.Abstractions.Interfaces;
using ImageResolver.BusinessLogic.Syft;
using ImageResolver.BusinessLogic.Exceptions;
using ImageResolver.Domain.Yaml;

namespace ImageResolver.ResolutionResultFormatHandler;

public class ResolutionResultFormatHandler : IResolutionResultFormatHandler
{
    private readonly ISyftImageResolver _syftImageResolver;
    private readonly IOfflineImageResolver _imageResolver;
    private readonly IFilesExtractor _filesExtractor;
    private readonly IExtendedLogger _logger;
    private readonly IEnumerable<IYamlImageExtractor> _yamlImageExtractors;

    public ResolutionResultFormatHandler(ISyftImageResolver syftImageResolver,
        IOfflineImageResolver imageResolver,
        IFilesExtractor filesExtractor,
        IExtendedLogger logger,
        IEnumerable<IYamlImageExtractor> yamlImageExtractors)
    {
        _syftImageResolver = syftImageResolver;
        _imageResolver = imageResolver;
        _filesExtractor = filesExtractor;
        _logger = logger;
        _yamlImageExtractors = yamlImageExtractors;
    }

    public List<ImagePath> HandleInput(string baseDirectory, IEnumerable<string> images, InputFilesToScan filesToScan)
    {
        try
        {
            // Null means the caller gave no list, so discovery runs under baseDirectory; an empty
            // list is kept as is and skips discovery.
            var dockerfiles = filesToScan.AnalyzedDockerfiles ?? _filesExtractor.ExtractDockerfilesPaths(baseDirectory);
            var envDockerfiles = filesToScan.AnalyzedSettingsFiles ?? _filesExtractor.ExtractDockerfilesEnvPaths(baseDirectory);
            var imagesWithPaths = _imageResolver.GetImageNamesAndPaths(baseDirectory, dockerfiles, images, envDockerfiles);

            var yamlImagesWithPaths = GetYamlImagesByRelativePath(baseDirectory, filesToScan.AnalyzeDockerComposeFiles.ToList(), filesToScan.AnalyzeHelmFiles.ToList());

            if (yamlImagesWithPaths.Any())
            {
                // YAML images are appended to the list returned by the offline resolver, so they
                // follow the Dockerfile images.
                imagesWithPaths.AddRange(yamlImagesWithPaths);
            }

            return imagesWithPaths;
        }
        catch (Exception e)
        {
            _logger.Error("Could not handle input", e);
            throw new ImageResolutionException("Could not handle input. Error: " + e.Message);
        }
    }

    public async Task<ContainerResolution> HandleInputAndResolve(string scanId,string tenantId,string baseDirectory, IEnumerable<string> images, InputFilesToScan filesToScan)
    {
        // Declared outside the try so finally can tell whether the folder was created; it stays
        // null on the early return or on a failure before creation, and then nothing is deleted.
        string cacheDirectory = null;
        try
        {
            if (!_syftImageResolver.IsSyftInstalled(baseDirectory))
            {
                _logger.Info("Syft is not installed. Containers Scan is skipped");
                // Missing Syft gives an empty resolution rather than an error.
                return new ContainerResolution();
            }
            var imagesWithPaths = HandleInput(baseDirectory, images, filesToScan);
            // syft's output goes to a folder of its own, not into the folder the source resolution reads meanwhile
            cacheDirectory = Directory.CreateTempSubdirectory("containers-scan-").FullName;
            return await _syftImageResolver.GetContainerResolutionFromBuiltImages(imagesWithPaths, cacheDirectory, scanId, tenantId, "");
        }
        catch (Exception e)
        {
            // Only the message is kept in the wrapped exception, and this path does not log.
            throw new ImageResolutionException("Could not handle input and resolve packages. Error: " + e.Message);
        }
        finally
        {
            if (cacheDirectory != null)
            {
                // Recursive delete runs after Syft finishes, on success or failure alike.
                Directory.Delete(cacheDirectory, true);
            }
        }

    }

    private List<ImagePath> GetYamlImagesByRelativePath(string baseDirectory, List<string> dockerComposeFiles, List<string> helmFiles)
    {
        try
        {
            // With both lists empty no extractor runs.
            if (!dockerComposeFiles.Any() && !helmFiles.Any())
            {
                return new List<ImagePath>();
            }

            // Keys must equal each extractor's Name; a Name that matches neither key raises
            // KeyNotFoundException, which the catch below turns into an empty YAML result.
            var filesList = new Dictionary<string, IEnumerable<string>>()
            {
                ["helm"] = helmFiles,
                ["docker-compose"] = dockerComposeFiles
            };

            var containerImages = new List<YamlImage>();

            // Every registered extractor runs, and their results are concatenated in the order the
            // extractors are enumerated.
            foreach (var yamlImageExtractor in _yamlImageExtractors)
            {
                var extractedImages = yamlImageExtractor.ExtractImages(filesList[yamlImageExtractor.Name]);
                
                if (extractedImages.Any())
                {
                   containerImages.AddRange(extractedImages);
                }
            }

            // Locations become relative to the base, e.g. base /repo and location
            // /repo/charts/values.yaml give charts/values.yaml.
            return containerImages
                .Select(e => new ImagePath
                {
                    Image = e.Image,
                    Path = Path.GetRelativePath(baseDirectory, e.Location),
                    ImageOrigin = e.ImageOrigin
                }).ToList();
        }
        catch (Exception e)
        {
            // Swallowed so that a YAML problem does not discard the Dockerfile images already
            // found by the caller.
            _logger.Error("Could not extract yaml file images", e);
            return new List<ImagePath>();
        }
    }
}
