/*
 * Starts a scan for a project version from resolver output, SAST result text, container
 * resolution, manifest files and tags. It returns a Guid, which has the same type as the scan ids
 * that the status and report queries take.
 */
using ImageResolver.Domain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.ScaResolver.ManifestFiles;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.ScanService
{
    public interface IScanRunnerClient
    {
        Task<Guid> StartScanAsync(SourceResolverResult sourceResolverResult, string sastResult, ContainerResolution containerResolution, Guid projectId, string version, IReadOnlyCollection<ManifestFile> manifestFiles, IEnumerable<string> tags);
    }
}
