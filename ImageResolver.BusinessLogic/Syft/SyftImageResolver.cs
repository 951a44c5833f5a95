/*
 * Resolves packages in already built images by running Syft on each one and mapping its JSON
 * report into a ContainerResolution. Input locations are grouped by image name, so each distinct
 * image is scanned once, in sequence. A failure on one image is logged and skipped without
 * stopping the rest. For each image, one ContainerImage entry is added with its name, tag, id,
 * distribution and layer hashes, and the filtered, deduplicated packages are appended with that
 * image id. The whole result can also be written to a JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ImageResolver.BusinessLogic.FileSystem;
using ImageResolver.BusinessLogic.ImageExtractor;
using ImageResolver.Domain;
using ImageResolver.Domain.Models;
using ImageResolver.Domain.PackageNameExtractor;
using ImageResolver.Domain.Syft;
using Peldera.ContainerPackageTypes;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Newtonsoft.Json;

namespace ImageResolver.BusinessLogic.Syft
{
    public class SyftImageResolver : ISyftImageResolver
    {
        private readonly IFileSystem _fileSystem;
        private readonly IImageExtractor _imageExtractor;
        private readonly IExtendedLogger _logger;
        private readonly ISyftCommandExecuter _syftCommandExecuter;
        private readonly IPackageInfoEnricher _packageInfoEnricher;

        public SyftImageResolver(IFileSystem fileSystem, IImageExtractor imageExtractor, IExtendedLogger logger, ISyftCommandExecuter syftCommandExecuter, IPackageInfoEnricher packageInfoEnricher)
        {
            _packageInfoEnricher = packageInfoEnricher;
            _fileSystem = fileSystem;
            _imageExtractor = imageExtractor;
            _logger = logger;
            _syftCommandExecuter = syftCommandExecuter;
        }

        public bool IsSyftInstalled(string workingDirectory) => _syftCommandExecuter.IsSyftInstalled(workingDirectory);

        public async Task<ContainerResolution> GetContainerResolutionFromBuiltImages(List<ImagePath> images, string cacheDir, string scanId, string tenantId, string outputFilePath)
        {
            var result = new ContainerResolution();
            
            // Grouping by Image means two locations of the same image yield one scan and one
            // ContainerImage that lists both locations.
            foreach (var image in images.GroupBy(i => i.Image))
            {
                try
                {
                    await GetPackagesForSingleImage(cacheDir, image.Key, image.ToList(), result);
                }
                catch (Exception ex)
                {
                    // Catching here lets the remaining images still resolve; a failed image has no
                    // entries in the result, or only those added before the failure.
                    _logger.Error($"Could not get packages from built image",ex, new {scanId, tenantId, image = image.Key});
                }
            }
            
            // write the result to file
            if (!outputFilePath.IsNullOrEmpty())
            {
                // Writing is skipped for a null or empty path, and it happens after all images, so
                // the file holds whatever the successful images produced.
                await _fileSystem.WriteFileAsync(outputFilePath, JsonConvert.SerializeObject(result));
            }

            return result;
        }

        private async Task GetPackagesForSingleImage(string cacheDir, string image, List<ImagePath> locations, ContainerResolution result)
        {
            _logger.Info($"Start resolve image: {image} using Syft");
            
            var syftOutput = await GetSyftOutput(cacheDir, image);
            // Parses a FROM line built from the image reference only to get its first stage, whose
            // ImageTag is used below.
            var stage = _imageExtractor.GetResolvedDockerFromBuiltImage($"FROM {image}").Stages.First();

            _logger.Info($"Found {syftOutput?.Artifacts.Count} packages and {syftOutput?.Source?.Target?.Layers.Count} layers by Syft for image: {image} [imageId:{syftOutput?.Source?.Target?.ImageId}] with distro: {syftOutput?.Distro?.Distribution}");

            // Mirrors the name and version filter in ExtractPackages, so the warning reports how
            // many artifacts are dropped.
            var artifactsWithoutNameOrVersion = syftOutput?.Artifacts.Where(a => string.IsNullOrEmpty(a.Name) || string.IsNullOrEmpty(a.Version)).ToList();

            if (artifactsWithoutNameOrVersion != null && artifactsWithoutNameOrVersion.Any())
            {
                _logger.Warning($"Syft found {artifactsWithoutNameOrVersion.Count} packages without version / name. Remove them from output analysis");
            }

            var imageId = SyftExtractor.RemoveSha256(syftOutput?.Source?.Target?.ImageId);

            // ImageName drops a trailing colon plus tag, so "repo/app:1.2" with tag "1.2" becomes
            // "repo/app", while a reference not ending that way is kept whole. Layers fall back to
            // an empty list when the report has none.
            result.ContainerImages.Add(new ContainerImage
            {
                ImageName = image.EndsWith(":" + stage.ImageTag) ? image[..^(stage.ImageTag.Length + 1)] : image,
                ImageTag = stage.ImageTag,
                ImageId = imageId,
                Distribution = syftOutput?.Distro?.Distribution,
                Layers = syftOutput?.Source?.Target?.Layers.Select(l => GetLayerHash(l.Digest)).ToList() ?? new List<string>(),
                ImageLocations = locations
            });

            // Without a report, the image still appears in ContainerImages but contributes no
            // packages.
            if (syftOutput != null)
            {
                var packages = ExtractPackages(syftOutput, image);
                packages.ForEach(p => p.ImageId = imageId);
                result.ContainerPackages.AddRange(packages);
            }
        }

        /// <summary>
        /// Keeps the text after the last colon, so "sha256:abc" gives "abc"; a value without a
        /// colon is returned unchanged.
        /// </summary>
        private string GetLayerHash(string layerBlobSum)
        {
            return layerBlobSum.Split(':').Last();
        }

        private async Task<SyftOutput> GetSyftOutput(string cacheDir, string image)
        {
            // The report file name is fixed, so each image's scan overwrites the previous report
            // in cacheDir before it is read back.
            const string fileName = "output-syft-raw.json";
            var syftFilePath = $"{cacheDir}/{fileName}";
            
            // Scans all layers rather than only the final image view, and asks Syft to write its
            // JSON report to the file name above.
            _syftCommandExecuter.ExecuteSyftCommand(cacheDir, $"{image} --scope all-layers -o json={fileName}",
                image, true, true);

            var outputSyftFile = await _fileSystem.ReadFileAsync(syftFilePath);
            // The file is read only after the command call returns, so it holds this image's
            // report.
            return JsonConvert.DeserializeObject<SyftOutput>(outputSyftFile);
        }

        /// <summary>
        /// Returns an empty list, with an info log, when there are no artifacts. Otherwise it drops
        /// artifacts missing a name or version and keeps the first artifact for each Identifier.
        /// SourcePackageName is set only when Metadata.Source is a string.
        /// </summary>
        public List<ContainerPackage> ExtractPackages(SyftOutput syftOutput, string image)
        {
            if (!syftOutput.Artifacts.IsNullOrEmpty())
                return syftOutput.Artifacts
                    .Where(a => !a.Name.IsNullOrEmpty() && !a.Version.IsNullOrEmpty())
                    .DistinctBy(a => a.Identifier)
                    .Select(a => new ContainerPackage
                    {
                        Type = ExtractScaPackageType(a.Type),
                        Name = _packageInfoEnricher.GetPackageName(a),
                        Version = a.Version,
                        Distribution = syftOutput.Distro?.Distribution,
                        SourcePackageName = a.Metadata?.Source is string ? a.Metadata?.Source.ToString() : null,
                        SourcePackageVersion = MetadataSourceVersion(a),
                        Licenses = SyftExtractor.ExtractLicenses(a),
                        LayerIds = SyftExtractor.ExtractLayers(a.Locations)
                    }).ToList();

            _logger.Info("No packages were extracted from image " + image);
            return new List<ContainerPackage>();
        }

        /// <summary>
        /// Maps a Syft type to a package manager type name; an unrecognised type, or one mapped to
        /// None, falls back to "Oval".
        /// </summary>
        private static string ExtractScaPackageType(string syftType)
        {
            var grypePackageType = ContainerPackageTypesManager.ConvertToPackageManagerType(syftType);
            return grypePackageType is not null && grypePackageType != PackageManagerType.None
                ? PackageTypeDictionaries.GetPackageManagerTypeName((PackageManagerType)grypePackageType)
                : "Oval";
        }

        /// <summary>
        /// Returns an empty string unless Metadata.Source is a non-empty string; otherwise it
        /// prefers Metadata.SourceVersion and falls back to the package's own Version.
        /// </summary>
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
