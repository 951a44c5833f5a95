/*
 * Wraps the format handler with log context, timing and error handling. The async method tags the
 * log with the scan and tenant ids and times the full extract-and-resolve call. It turns any
 * exception into a response that carries the error text and the exception, so callers never see it
 * thrown. The sync method only extracts image paths, and it rethrows failures as
 * ImageResolutionException. A response's IsValid depends only on whether an error string was
 * given.
 */
using System.Diagnostics;
using ImageResolver.ResolutionResultFormatHandler;
using Peldera.Logging.Abstractions.Enriching;
using Peldera.Logging.Abstractions.Interfaces;
using ImageResolver.Domain.ScaResolver;
using ImageResolver.Domain.Models;
using ImageResolver.BusinessLogic.Exceptions;
using ImageResolver.Domain;
using System.Threading.Tasks;

namespace ImageResolver;

public class ImageSourceCodeResolver : IImageSourceCodeResolver
{
    private readonly IExtendedLogger _logger;
    private readonly IExtendedLoggerEnricher _loggerEnricher;
    private readonly IResolutionResultFormatHandler _formatHandler;

    public ImageSourceCodeResolver(IExtendedLogger logger, IExtendedLoggerEnricher loggerEnricher,
        IResolutionResultFormatHandler formatHandler)
    {
        _logger = logger;
        _loggerEnricher = loggerEnricher;
        _formatHandler = formatHandler;
    }

    public async Task<ImagesSourceCodeResolverResponse>
        ExtractImagesAndResolvePackages(SourceCodeScanModel input)
    {
        // Enrichment comes first so that every later log line, including the error path, carries
        // ScanId and TenantId.
        _loggerEnricher.Enrich(new { input.ScanId, input.TenantId });
        Stopwatch sw = new Stopwatch();
        // A null Images stays null through the conditional access and is passed to the handler as
        // null; otherwise it is materialised into a list once.
        var images = input.Images?.ToList();

        try
        {
            _logger.Info($"Start to extract images from source code files and resolve packages with request: {input}");

            sw.Start();
            var containerResolution =
                await _formatHandler.HandleInputAndResolve(input.ScanId.ToString(), input.TenantId,input.ProjectFolderPath, images, input.InputFilesToScan);
            sw.Stop();

            _logger.Info($"Successfully finished to resolve source code images and resolve packages for request at miliseconds:{sw.ElapsedMilliseconds}. Input: {input}");
            // No error is passed, so the response reports IsValid as true.
            return new ImagesSourceCodeResolverResponse(containerResolution);
        }
        catch (Exception e)
        {
            var error = $"Could not complete source code image resolution for input: {input}. {e.Message}";
            _logger.Error(error, e);
            // Failure is reported through the response instead of thrown: Result is null and
            // IsValid is false, so callers must check IsValid before reading Result.
            return new ImagesSourceCodeResolverResponse(null, error, e);
        }
    }

    public List<ImagePath> ExtractImages(string projectFolderPath, InputFilesToScan inputFilesToScan, List<string> images)
    {
        // A null AnalyzedSettingsFiles is replaced by an empty list, so that entry logs as an
        // empty string.
        _loggerEnricher.Enrich(new
        {
            projectFolderPath,
            images = String.Join(',', images),
            inputImages = String.Join(',', images),
            InputFilesAnalyzedSettingsFiles = String.Join(',', inputFilesToScan.AnalyzedSettingsFiles ?? new List<string>())
        });
        Stopwatch sw = new Stopwatch();

        try
        {
            _logger.Info("Start to extract images from source code files");

            sw.Start();
            var imagesPaths = _formatHandler.HandleInput(projectFolderPath, images, inputFilesToScan);
            sw.Stop();

            _logger.Info($"Successfully finished to extract images from source code files for request at miliseconds:{sw.ElapsedMilliseconds}.");
            return imagesPaths;
        }
        catch (Exception e)
        {
            var error = $"Could not complete to extract images from source code files. {e.Message}";
            _logger.Error(error, e);
            // Only the message text is carried into the new exception; the original exception
            // object reaches only the log call above.
            throw new ImageResolutionException("Could not extract images. Error: " + e.Message);
        }
    }
}

public class ImagesSourceCodeResolverResponse
{
    public bool IsValid { get; }
    public ContainerResolution Result { get; }
    public string Error { get; }
    public Exception Exception { get; }

    public ImagesSourceCodeResolverResponse(ContainerResolution result, string error = null, Exception exception = null)
    {
        // Validity is decided by the error alone, so a response built with a null result and no
        // error still counts as valid.
        IsValid = error == null;
        Result = result;
        Error = error;
        Exception = exception;
    }
}
