/*
 * Resolves a project's dependencies locally without calling the SCA service. When a SAST result
 * path is given, it runs SAST and writes the output to that path. It then saves the resolver
 * result as evidence, validates it, and returns Success with the scan id from the resolver's scan
 * metadata. Here SastResultPath names an output file, whereas the cloud upload flow reads SAST
 * results from it.
 */
#nullable enable
using System;
using System.IO;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Newtonsoft.Json;
using ScaAppClient;
using ScaResolver.ScanExecutor.Sast;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Encoding = System.Text.Encoding;

namespace ScaResolver.ScanExecutor;

/// <summary>
///     This class executes the SCA Scan by using the Sources Resolver
/// </summary>
public sealed class OfflineScanExecutor
{
    private readonly ISastService _sastService;
    private readonly IExtendedLogger _logger;
    private readonly ISourceResolver _sourceResolver;

    public OfflineScanExecutor(
        ISourceResolver sourceResolver,
        ISastService sastService,
        IExtendedLogger logger)
    {
        _logger = logger;
        _sastService = sastService;
        _sourceResolver = sourceResolver;
    }

    public async Task<ScaAppResult> ScanProject(
        string scanPath, 
        string? outputFilePath,
        bool breakOnManifestFailure, 
        ScanArguments scanArguments, 
        SastScanArguments sastScanArguments,
        IPrivateDependencyInfo privateDependencyInfo)
    {
        Ensure.NotNull(nameof(scanArguments), scanArguments);
        
        var sourceResolverResult = await _sourceResolver.ScanProjectAsync(scanPath, scanArguments, privateDependencyInfo);

        // SAST runs only when an output path is set. No project id is passed, so the exploitable
        // path setting is left alone.
        if (!sastScanArguments.SastResultPath.IsNullOrEmpty())
        {
            var sastResults = await _sastService.ScanSastScanAsync(sastScanArguments, scanPath);
            SaveSastResults(sastResults, sastScanArguments.SastResultPath);
        }
        
        // Evidence is written before validation, so the file exists even if validation throws.
        SaveEvidenceResults(sourceResolverResult.SourceResolverResult, outputFilePath);

        ValidateSourceResolverResult(sourceResolverResult.SourceResolverResult, breakOnManifestFailure);

        // Reaching this point means validation passed or breakOnManifestFailure is off, so the
        // status is Success even if some manifests failed to resolve.
        var scaAppResult = new ScaAppResult
        {
            ScanId = sourceResolverResult.SourceResolverResult.ScanMetadata.ScanArguments.ScanId,
            ScanStatusCode = ScanStatusCode.Success
        };

        return scaAppResult;
    }

    private static void SaveEvidenceResults(SourceResolverResult sourceResolverResult, string? saveEvidencePath)
    {
        if (saveEvidencePath.IsNullOrWhitespace())
            return;

        try
        {
            var folder = Path.GetDirectoryName(saveEvidencePath);

            if (folder != null && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            using var sw = File.CreateText(saveEvidencePath);
            new JsonSerializer().Serialize(sw, sourceResolverResult);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ScanExecutionException(
                "Cannot save evidence report, not enough permissions for the path: " + saveEvidencePath,
                ErrorCodes.InsufficientPermissions,
                ex);
        }
    }
    
    /// <summary>
    /// Follows the same pattern as the evidence file. A blank path skips the write; otherwise the
    /// parent folder is created and the file overwritten. Only permission errors become
    /// ScanExecutionException.
    /// </summary>
    private static void SaveSastResults(string? sastResult, string? sastResultsFilePath)
    {
        if (sastResultsFilePath.IsNullOrWhitespace())
            return;

        try
        {
            var folder = Path.GetDirectoryName(sastResultsFilePath);

            if (folder != null && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            
            File.WriteAllText(sastResultsFilePath, sastResult);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ScanExecutionException(
                "Cannot save sast results, not enough permissions for the path: " + sastResultsFilePath,
                ErrorCodes.InsufficientPermissions,
                ex);
        }
    }


    /// <summary>
    /// Throws only when some manifest failed and breakOnManifestFailure is true.
    /// </summary>
    private void ValidateSourceResolverResult(SourceResolverResult sourceResolverResult, bool breakOnManifestFailure)
    {
        var hasIncompleteManifests = sourceResolverResult.SourceResolverResultIsIncomplete(_logger);

        if (hasIncompleteManifests is false || breakOnManifestFailure is false)
            return;

        throw new ScanExecutionException("Failed to resolve dependencies for some package manager.",
            ErrorCodes.PackageManagerError);
    }
}
