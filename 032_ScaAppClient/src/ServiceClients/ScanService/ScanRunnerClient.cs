/*
 * Starts a scan through three HTTP steps in a fixed order. It requests an upload URL, zips the
 * resolver and SAST results in memory and PUTs them to that URL, then creates the scan pointing at
 * the same URL and returns its id. Each step builds a fresh authenticated client through
 * RestClientService. The upload and scan-creation requests carry a header built from the version
 * string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Newtonsoft.Json;
using RestSharp;
using ScaAppClient.ServiceClients.ScanService.DTO;
using ScaAppClient.ServiceClients.ScanService.Exceptions;

namespace ScaAppClient.ServiceClients.ScanService
{
    public sealed class ScanRunnerClient : IScanRunnerClient
    {
        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;

        private readonly string _baseUrl;

        public ScanRunnerClient(
            IScaAppClientConfiguration clientConfiguration,
            IRestClientService restClientService,
            IExtendedLogger logger
        )
        {
            _logger = logger;
            _restClientService = restClientService;
            _baseUrl = clientConfiguration.ServerUrl + "/api";
        }

        public async Task<Guid> StartScanAsync(
            SourceResolverResult sourceResolverResult,
            string sastResult,
            Guid projectId,
            string version
        )
        {
            // The scan request names the upload URL as its source, so the link is obtained first
            // and the content is uploaded before the scan is created.
            var uploadUrl = await GetUploadUrl(version);

            await UploadResults(sourceResolverResult, sastResult, uploadUrl);

            var client = await _restClientService.CreateRestClient();
            // Version "1.2.3" gives the header value "Sca Resolver 1.2.3".
            client.AddHeaders(new Dictionary<string, string>()
            {
                { "gartetra", $"Sca Resolver {version}" }
            });

            ScanCreationRequest request = new()
            {
                Project = new ScanProject
                {
                    Id = projectId.ToString(),
                    Type = "upload",
                    Handler = new CodeSource
                    {
                        Url = uploadUrl
                    }
                }
            };

            // Only the Id of the response is used; it is returned as the scan id.
            return (await client.WithoutErrorLogs().Post<ScanResponse>(_baseUrl, $"scans", request)).Id;
        }

        private async Task<string> GetUploadUrl(string version)
        {
            var client = await _restClientService.CreateRestClient();
            client.AddHeaders(new Dictionary<string, string>()
            {
                { "gartetra", $"Sca Resolver {version}" }
            });

            // A single "sca" config entry with source code excluded.
            UploadLinkRequest uploadRequest = new UploadLinkRequest()
            {
                Config = new List<UploadConfig>()
                {
                    new()
                    {
                        Type = "sca",
                        Value = new ConfigValue
                        {
                            IncludeSourceCode = false
                        }
                    }
                }
            };
            return (await client.Post<UploadResponse>(_baseUrl, $"uploads", uploadRequest)).Url;
        }

        private async Task UploadResults(SourceResolverResult sourceResolverResult, string sastResult, string url)
        {
            try
            {
                // The zip is fully built and read into bytes before a client is created, so a
                // failure while zipping makes no HTTP call.
                var fileByteArray =
                    await CreateZipFile(CreateZipContent(sourceResolverResult, sastResult)).ToBytesAsync();

                var client = await _restClientService.CreateRestClient();
                // The adapter places the raw zip bytes as the request body. The PUT then targets
                // the upload URL itself, passed as the base with a null relative path.
                client.AddRestRequestAdapter(request =>
                    request.AddParameter(string.Empty, fileByteArray, ParameterType.RequestBody));
                await client.WithoutErrorLogs().Put<string>(url, null);
            }
            catch (Exception e)
            {
                // After logging, the exception is rethrown, so StartScanAsync stops before
                // creating a scan.
                _logger.Error($"There was an error uploading the results to the bucket.", e);
                throw;
            }
        }

        /// <summary>
        /// Writes every non-null entry into an in-memory zip and returns the backing stream rewound
        /// to the start.
        /// </summary>
        private static Stream CreateZipFile(Dictionary<string, byte[]> filesToZip)
        {
            var outputMemStream = new MemoryStream();
            var zipStream = new ZipOutputStream(outputMemStream);

            foreach (var (fileName, fileContent) in filesToZip)
                AddEntry(fileName, fileContent, zipStream);

            // Finish writes the zip's central directory without closing the zip stream. Disposing
            // it would, by SharpZipLib's default, also close the MemoryStream that is returned.
            zipStream.Finish();

            outputMemStream.Flush();
            // The position is rewound so the caller reads the archive from its first byte.
            outputMemStream.Position = 0;

            return outputMemStream;
        }

        private static void AddEntry(string fileName, byte[] fileContent, ZipOutputStream zip)
        {
            // Null content adds no entry; with a null sastResult the archive holds only the
            // resolver JSON.
            if (fileContent == null) {
                return;
            }
            
            // Size is the uncompressed byte length, and the entry timestamp is the local time at
            // zipping.
            var newEntry = new ZipEntry(fileName)
            {
                DateTime = DateTime.Now,
                Size = fileContent.Length
            };
            zip.PutNextEntry(newEntry);
            zip.Write(fileContent, 0, fileContent.Length);
            zip.CloseEntry();
        }

        /// <summary>
        /// Two entry names map to their contents. The resolver result is serialized to JSON and
        /// encoded as UTF-8. The SAST text is encoded as ASCII, where characters outside ASCII
        /// become '?'.
        /// </summary>
        private static Dictionary<string, byte[]> CreateZipContent(SourceResolverResult sourceResolverResult, string sastResult) =>
            new()
            {
                { ".dormevia-results.json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(sourceResolverResult)) },
                { ".dormevia-sast-results.json", sastResult == null ? null : Encoding.ASCII.GetBytes(sastResult) }
            };
    }
}
