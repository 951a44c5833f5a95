/*
 * Starts a scan by uploading local resolution results and then registering the scan.
 * StartScanAsync first asks the uploads endpoint for an upload URL, sending the version as a
 * header. It then zips the resolver result, the SAST text, the optional container resolution and
 * the manifest files in memory, and PUTs the archive to that URL. Only after the upload does it
 * POST to scans with the project id and tags, returning the new scan id. Each step creates its own
 * rest client.
 */
using ImageResolver.Domain;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;
using ScaAppClient.Extensions;
using ScaAppClient.ServiceClients.ScanService.DTO;
using System.IO.Compression;
using RestSharp;

namespace ScaAppClient.ServiceClients.ScanService;

public sealed class ScanRunnerClient : IScanRunnerClient
{
    public ScanRunnerClient(
        IScaAppClientConfiguration clientConfiguration,
        IRestClientService restClientService,
        ICustomConverter customConverter,
        IExtendedLogger logger)
    {
        _logger = logger;
        _customConverter = customConverter;
        _restClientService = restClientService;
        _baseUrl = clientConfiguration.ServerUrl + "/api";
    }
    public async Task<Guid> StartScanAsync(SourceResolverResult sourceResolverResult, string? sastResult, ContainerResolution? containerResolution, Guid projectId,
        string version, IReadOnlyCollection<ManifestFile> manifestFiles, IEnumerable<string> tags)
    {
        var url = await GetUploadUrl(version);
        await UploadResults(sourceResolverResult, sastResult, containerResolution, url, manifestFiles);

        var restClient = await _restClientService.CreateRestClient();
        // Each tag becomes both key and value. Distinct drops exact duplicates so ToDictionary
        // does not throw, but tags differing only in case both remain and a null tag still throws.
        // Only Project.Id is set on the project.
        var response = await restClient.Post<ScanResponse>(_baseUrl, "/scans", new ScanCreationRequest
        {   
            Project = new ScanProject {Id = projectId.ToString()},
            Tags = tags.Distinct().ToDictionary(s => s, s => s)
        });

        return response.Id;
    }

    private async Task<string> GetUploadUrl(string version)
    {
        var uploadLinkRequest = new UploadLinkRequest
        {
            Config = new[]
            {
                new UploadConfig
                {
                    // Both the sca and the sast entries ask for source code to be included.
                    Type = "sca",
                    Value = new ConfigValue {IncludeSourceCode = true}
                },
                new UploadConfig
                {
                    Type = "sast",
                    Value = new ConfigValue {IncludeSourceCode = true}
                }
            }
        };

        var restClient = await _restClientService.CreateRestClient();
        // The caller's version string travels in the x-application-version header.
        var response = await restClient
            .WithAdditionalHeaders(customHeaders:[("x-application-version", version)])
            .Post<UploadResponse>(_baseUrl, "/uploads", uploadLinkRequest);

        return response.Url;
    }
    private async Task UploadResults(
        SourceResolverResult sourceResolverResult,
        string? sastResult,
        ContainerResolution? containerResolution,
        string url,
        IReadOnlyCollection<ManifestFile> manifestFiles)
    {
        // The archive is built completely in memory before any network call.
        var fileByteArray = await CreateZipFile(sourceResolverResult, sastResult, containerResolution, manifestFiles);

        var restClient = await _restClientService.CreateRestClient();
        restClient.AddRestRequestAdapter(request =>
        {
            // The zip bytes become the raw request body; the PUT targets the full upload URL with
            // an empty resource.
            request.AddParameter(string.Empty, fileByteArray, ParameterType.RequestBody);
        });
        await restClient.Put<string>(url, string.Empty);
    }

    private async Task<byte[]> CreateZipFile(
        SourceResolverResult sourceResolverResult,
        string? sastResult,
        ContainerResolution? containerResolution,
        IReadOnlyCollection<ManifestFile> manifestFiles)
    {
        using var memoryStream = new MemoryStream();
        // leaveOpen keeps memoryStream usable after the archive is disposed. Disposal writes the
        // zip central directory, so ToArray must come after this block.
        using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Serialize SourceResolverResult
            var scaZipArchiveEntry = archive.CreateEntry(".cxsca-results.json", CompressionLevel.Optimal);
            await _customConverter.SerializeToStream(sourceResolverResult, scaZipArchiveEntry.Open());

            // The SAST entry is created whether or not sastResult has a value.
            await archive.CreateEntry(".cxsca-sast-results.json", CompressionLevel.Optimal).Open().WriteStringToStream(_logger, sastResult);

            // Serialize Container if exists
            if (containerResolution != null)
            {
                var containerZipArchiveEntry = archive.CreateEntry(".cxsca-container-results.json", CompressionLevel.Optimal);
                await _customConverter.SerializeToStream(containerResolution, containerZipArchiveEntry.Open());
            }

            // Each manifest is stored under its RelativePath. await using closes its entry stream
            // before the next entry is created, because a Create-mode archive writes entries one
            // after another.
            foreach (var manifestFile in manifestFiles.EmptyIfNull())
            {
                var zipArchiveEntry = archive.CreateEntry(manifestFile.RelativePath, CompressionLevel.Optimal);
                await using var manifestEntryStream = zipArchiveEntry.Open();
                await manifestFile.FileContent.CopyToAsync(manifestEntryStream);
            }
        }
        return memoryStream.ToArray();
    }

    private readonly IRestClientService _restClientService;
    private readonly ICustomConverter _customConverter;
    private readonly IExtendedLogger _logger;
    private readonly string _baseUrl;
}
