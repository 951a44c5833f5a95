/*
 * Talks to the risk management service: it reads report summaries, warnings, scan status and the
 * report id of a scan, downloads exported reports as in-memory byte streams, and uploads manifest
 * files. JSON reads go through the wrapped REST client built per call. The two export methods use
 * a plain HTTP client so they can inspect the raw status, content type and bytes themselves. They
 * check the response content type against _contentTypes and raise ReportExporterException on a
 * mismatch or an unmapped extension, which the report exporter catches per extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using RestSharp;
using Peldera.Infra;
using Peldera.Logging;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.Logging.Abstractions.Interfaces;
using ScaAppClient.ServiceClients.ReportExporter.Enums;
using ScaAppClient.ServiceClients.ReportExporter.Exceptions;
using ScaAppClient.ServiceClients.RiskReport.DTO;
using ScaAppClient.Exceptions;

namespace ScaAppClient.ServiceClients.RiskReport
{
    public sealed class RiskManagementServiceClient : IRiskManagementServiceClient
    {
        /// <summary>
        /// Expected response content type per extension; CSV exports are expected as a zip archive,
        /// and an extension missing from this map cannot be exported.
        /// </summary>
        private readonly Dictionary<ReportExtension, string> _contentTypes;

        private readonly IRestClientService _restClientService;
        private readonly IExtendedLogger _logger;
        private readonly string _baseUrl;

        public RiskManagementServiceClient(
            IScaAppClientConfiguration clientConfiguration,
            IRestClientService restClientService,
            IExtendedLogger logger
        )
        {
            _logger = logger;
            // Every endpoint below is relative to {ServerUrl}/risk-management.
            _baseUrl = clientConfiguration.ServerUrl + "/risk-management";
            _restClientService = restClientService;
            _contentTypes = new Dictionary<ReportExtension, string>
            {
                { ReportExtension.Json, "application/json" },
                { ReportExtension.Xml, "text/xml" },
                { ReportExtension.Csv, "application/zip" },
                { ReportExtension.Pdf, "application/pdf" }
            };
        }

        public async Task<RiskReportSummaryDto> GetRiskReportSummaryAsync(Guid riskReportId)
        {
            var restClient = await _restClientService.CreateRestClient();

            return await restClient
                .WithoutErrorLogs()
                .Get<RiskReportSummaryDto>(_baseUrl, $"riskReports/{riskReportId}/summary");
        }

        public async Task<IReadOnlyCollection<RiskReportWarningDto>> GetRiskReportWarningsAsync(Guid riskReportId)
        {
            var restClient = await _restClientService.CreateRestClient();

            return await restClient
                .WithoutErrorLogs()
                .Get<List<RiskReportWarningDto>>(_baseUrl, $"riskReports/{riskReportId}/warnings");
        }

        public async Task<ScanStatusCode> GetScanStatusAsync(Guid scanId)
        {
            var restClient = await _restClientService.CreateRestClient();
            var result = await restClient
                .WithoutErrorLogs()
                .Get<ScanService.DTO.ScanStatusDto>(_baseUrl, $"scans/{scanId}/status");

            // A status name that fails Enum.TryParse, which compares case-sensitively here, maps
            // to Unknown instead of throwing.
            return Enum.TryParse(result.Name, out ScanStatusCode scanStatusCode) ? scanStatusCode : ScanStatusCode.Unknown;
        }

        public async Task<Guid> GetRiskReportIdAsync(Guid scanId)
        {
            var restClient = await _restClientService.CreateRestClient();
            var result = await restClient
                .Get<string>(_baseUrl, $"scans/{scanId}/RiskReportId");
            
            // The body arrives as a raw string that may still carry JSON quotes, so surrounding
            // double quotes are stripped before parsing; anything that is not a GUID afterwards
            // throws RiskReportNotFoundException for the scan.
            string trimmedResult = result.Trim('\"');

            if (!Guid.TryParse(trimmedResult, out var riskReportId))
            {
                throw new RiskReportNotFoundException(scanId);
            }

            return riskReportId;
        }

        public async Task<MemoryStream> ExportRiskReportAsync(
            Guid scanId,
            ICollection<ReportContent> reportContents,
            ReportExtension reportExtension
        )
        {
            var restRequest = new RestRequest($"risk-reports/{scanId}/export");

            // Query parameters follow the enum names: format is the extension, and dataType[]
            // repeats once per requested content, e.g. two contents give two dataType[] entries.
            restRequest.AddQueryParameter("format", reportExtension.ToString());
            foreach (var reportContent in reportContents)
            {
                restRequest.AddQueryParameter($"dataType[]", reportContent.ToString());
            }

            var restClient = await _restClientService.CreateHttpClient(_baseUrl);
            // The content type lookup happens before the request is sent, so an unmapped extension
            // fails without a network call.
            _contentTypes.TryGetValue(reportExtension, out string expectedContentType);

            if (string.IsNullOrEmpty(expectedContentType))
            {
                throw new ReportExporterException($"{reportExtension} does not have a content type defined");
            }

            var response = await restClient.ExecuteGetAsync(restRequest);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // A non-200 status raises a plain Exception carrying the client's error message.
                throw new Exception(response.ErrorMessage);
            }

            var actualContentType = response.ContentType;
            // Content types are compared by exact string equality, so the header must match the
            // mapped value character for character.
            if (actualContentType != expectedContentType)
            {
                throw new ReportExporterException(
                    $"{actualContentType} does not match {reportExtension} expected content type {expectedContentType}"
                );
            }

            // The returned stream holds the raw body bytes, with its position left at the end.
            var stream = new MemoryStream();
            await stream.WriteAsync(response.RawBytes);

            return stream;
        }

        public async Task<MemoryStream> ExportSbomReportAsync(
            Guid scanId,
            ReportType reportType,
            ReportExtension reportExtension
        )
        {
            var restRequest = new RestRequest($"risk-reports/{scanId}/export");

            // SBOM formats join the type and extension names, e.g. CycloneDx and Json give
            // format=CycloneDxJson; no content filters are sent.
            restRequest.AddQueryParameter("format", $"{reportType.ToString()}{reportExtension.ToString()}");

            var restClient = await _restClientService.CreateHttpClient(_baseUrl);
            _contentTypes.TryGetValue(reportExtension, out string expectedContentType);

            if (string.IsNullOrEmpty(expectedContentType))
            {
                throw new ReportExporterException($"{reportExtension} does not have a content type defined");
            }

            var response = await restClient.ExecuteGetAsync(restRequest);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(response.ErrorMessage);
            }

            var actualContentType = response.ContentType;
            if (actualContentType != expectedContentType)
            {
                throw new ReportExporterException(
                    $"{actualContentType} does not match {reportExtension} expected content type {expectedContentType}"
                );
            }

            var stream = new MemoryStream();
            await stream.WriteAsync(response.RawBytes);

            return stream;
        }

        /// <summary>
        /// Uploads run one after another in collection order; a MicroserviceRestClientException is
        /// logged and the next file is still sent, while other exceptions stop the loop.
        /// </summary>
        public async Task UploadManifestFilesAsync(IReadOnlyCollection<FileStream> manifestFiles, string scanPath, Guid scanId)
        {
            foreach (FileStream manifestFile in manifestFiles)
            {
                await UploadManifestFileAsync(manifestFile, scanPath, scanId);
            }
        }

        private async Task UploadManifestFileAsync(FileStream manifestFile, string scanPath, Guid scanId)
        {
            var manifestFullPath = manifestFile.Name;
            // The relative path is taken from scanPath, e.g. scanPath /repo and file
            // /repo/app/package.json give Filepath app/package.json and file name package.json.
            var relativePath = Path.GetRelativePath(scanPath, manifestFullPath);
            var fileName = Path.GetFileName(manifestFullPath);
            var file = await manifestFile.ToBytesAsync();

            var restClient = await _restClientService.CreateRestClient();
            restClient.AddRestRequestAdapter(request =>
            {
                request.AddFile("File", file, fileName);
                request.AddParameter("Filepath", relativePath);
            });

            try
            {
                await restClient
                    .WithoutErrorLogs()
                    .Post<string>(_baseUrl, $"manifests/{scanId}");
            }
            catch (MicroserviceRestClientException e)
            {
                // The warning records the path, message and status code, so one failed manifest
                // does not abort the rest.
                _logger.Warning(
                    $"Failed Uploading manifest " +
                    $"{nameof(manifestFullPath)}={manifestFullPath}, " +
                    $"{nameof(e.Message)}={e.Message}, " +
                    $"{nameof(e.ResponseStatusCode)}={e.ResponseStatusCode}");
            }
        }
    }
}
