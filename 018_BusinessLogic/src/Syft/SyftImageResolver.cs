using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BusinessLogic.BuiltImagesResolver;
using BusinessLogic.FileSystem;
using BusinessLogic.ImageExtractor;
using Domain;
using Domain.QueueMessages.Consumer;
using Domain.QueueMessages.Provider;
using Domain.Registry;
using Domain.Syft;
using Peldera.ContainerPackageTypes;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Newtonsoft.Json;

namespace BusinessLogic.Syft
{
    public class SyftImageResolver : ISyftImageResolver, IBuiltImagesResolver
    {
        private readonly IFileSystem _fileSystem;
        private readonly IImageExtractor _imageExtractor;
        private readonly IExtendedLogger _logger;
        private readonly ISyftCommandExecuter _syftCommandExecuter;

        public SyftImageResolver(IFileSystem fileSystem, IImageExtractor imageExtractor, IExtendedLogger logger, ISyftCommandExecuter syftCommandExecuter)
        {
            _fileSystem = fileSystem;
            _imageExtractor = imageExtractor;
            _logger = logger;
            _syftCommandExecuter = syftCommandExecuter;
        }

        public async Task<ContainerResolutionResult> GetPackagesFromBuiltImages(ICollection<string> images, string cacheDir, string scanId, string tenantId, string outputFilePath)
        {
            var result = new ContainerResolutionResult();
            
            foreach (var image in images)
            {
                try
                {
                    await GetPackagesForSingleImage(cacheDir, image, result);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Could not get packages from built image",ex, new {scanId, tenantId, image});
                }
            }
            
            // write the result to file
            await _fileSystem.WriteFileAsync(outputFilePath, JsonConvert.SerializeObject(result));

            return result;
        }

        private async Task GetPackagesForSingleImage(string cacheDir, string image, ContainerResolutionResult result)
        {
            _logger.Info($"Start resolve image: {image} using Syft");
            
            var syftOutput = await GetSyftOutput(cacheDir, image);
            var resolvedDockerImage = _imageExtractor.GetResolvedDockerFromBuiltImage($"FROM {image}");

            foreach (var stage in resolvedDockerImage.Stages)
            {
                // fix the value of "docker inspect image"
                stage.ImageId = syftOutput?.Source.Target.ImageId;
            }

            result.ImagePaths.Add(resolvedDockerImage);
            
            _logger.Info($"Found {syftOutput?.Artifacts.Count} packages and {syftOutput?.Source.Target.Layers.Count} layers by Syft for image: {image} [imageId:{syftOutput?.Source.Target.ImageId}] with distro: {syftOutput?.Distro?.Distribution}");

            var artifactsWithoutAType = syftOutput?.Artifacts.Where(a => string.IsNullOrEmpty(a.Name) || string.IsNullOrEmpty(a.Version)).ToList();

            if (artifactsWithoutAType != null && artifactsWithoutAType.Any())
            {
                _logger.Warning($"Syft found {artifactsWithoutAType.Count} packages without version / name. Remove them from output analysis");
            }

            var zeroStageLayers = new Dictionary<string, ContainerLayer>();
            for (var i = 0; i < syftOutput?.Source.Target.Layers.Count; i++)
            {
                var parentLayerId = i > 0 ? GetLayerHash(syftOutput.Source.Target.Layers[i - 1].Digest) : string.Empty;
                var layerId = GetLayerHash(syftOutput.Source.Target.Layers[i].Digest);

                zeroStageLayers.Add(layerId,
                    new ContainerLayer(parentLayerId,
                        i == syftOutput.Source.Target.Layers.Count - 1
                            ? SyftExtractor.ExtractPackages(syftOutput.Artifacts.DistinctBy(a => a.Identifier)
                                .Where(a => !a.Name.IsNullOrEmpty() && !a.Version.IsNullOrEmpty()))
                            : null));
            }

            resolvedDockerImage.Stages.First().Distribution = syftOutput?.Distro?.Distribution;
            resolvedDockerImage.Stages.Last().LayerId =
                zeroStageLayers.Any() ? zeroStageLayers.Last().Key : string.Empty;

            foreach (var layer in zeroStageLayers)
            {
                if (!result.Layers.ContainsKey(layer.Key))
                {
                    result.Layers.Add(layer);
                }
            }
        }

        private string GetLayerHash(string layerBlobSum)
        {
            return layerBlobSum.Split(':').Last();
        }

        public async Task<ImagePackagesDto> GetPackagesFromImage(ImageDto image, string cacheDir)
        {
            if (!_fileSystem.CreateDirectory(cacheDir))
            {
                return null;
            }

            _logger.Info("Start resolve image: " + image.FullName + " using Syft");
            var data = await GetSyftOutput(cacheDir, image.FullName);

            return data is null
                ? null
                : new ImagePackagesDto
                {
                    Name = image.ImageName,
                    Tag = image.ImageTag,
                    Digest = image.Digest,
                    Distribution = SyftExtractor.ExtractDistro(data.Distro),
                    LastUpdated = image.UpdatedAt,
                    Packages = ExtractPackages(data, image.FullName),
                    ImageDataJson = image.ImageDataJson,
                    TagDataJson = image.TagDataJson,
                    ImageId = SyftExtractor.RemoveSha256(data.Source?.Target?.ImageId),

                    ImageHistoryList = data.Source?.Target?.Config != null
                        ? SyftExtractor.ExtractLayers(data.Source.Target)
                        : new List<Layer>()
                };
        }

        private async Task<SyftOutput> GetSyftOutput(string cacheDir, string image)
        {
            const string fileName = "output-syft-raw.json";
            var syftFilePath = $"{cacheDir}/{fileName}";
            
            _syftCommandExecuter.ExecuteSyftCommand(cacheDir, $"{image} --scope all-layers -o json={fileName}",
                image, true, true);

            var outputSyftFile = await _fileSystem.ReadFileAsync(syftFilePath);
            return JsonConvert.DeserializeObject<SyftOutput>(outputSyftFile);
        }

        public List<PackageDto> ExtractPackages(SyftOutput syftOutput, string image)
        {
            if (!syftOutput.Artifacts.IsNullOrEmpty())
                return syftOutput.Artifacts
                    .Where(a => !a.Name.IsNullOrEmpty() && !a.Version.IsNullOrEmpty())
                    .DistinctBy(a => a.Identifier)
                    .Select(a => new PackageDto
                    {
                        Type = ExtractScaPackageType(a.Type),
                        Name = a.Name,
                        Version = a.Version,
                        Distribution = syftOutput.Distro?.Distribution,
                        SourcePackageName = a.Metadata?.Source is string ? a.Metadata?.Source.ToString() : null,
                        SourcePackageVersion = MetadataSourceVersion(a),
                        Licenses = SyftExtractor.ExtractLicenses(a),
                        LayerIds = SyftExtractor.ExtractLayers(a.Locations)
                    }).ToList();

            _logger.Info("No packages were extracted from image " + image);
            return new List<PackageDto>();
        }

        private static string ExtractScaPackageType(string syftType)
        {
            var grypePackageType = ContainerPackageTypesManager.ConvertToPackageManagerType(syftType);
            return grypePackageType is not null && grypePackageType != PackageManagerType.None
                ? PackageTypeDictionaries.GetPackageManagerTypeName((PackageManagerType)grypePackageType)
                : "Oval";
        }

        private static string MetadataSourceVersion(SyftArtifact package)
        {
            if (package.Metadata?.Source is not string || package.Metadata?.Source as string == string.Empty)
                return string.Empty;

            return package.Metadata.SourceVersion.IsNullOrEmpty()
                ? package.Version
                : package.Metadata.SourceVersion;
        }
    }
}
