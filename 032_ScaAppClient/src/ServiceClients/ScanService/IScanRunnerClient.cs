using System;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace ScaAppClient.ServiceClients.ScanService
{
    /// <summary>
    /// Abstraction of the scan runner client.
    /// </summary>
    public interface IScanRunnerClient
    {
        /// <summary>
        /// Starts a scan for the specified project.
        /// </summary>
        /// <param name="sourceResolverResult">The source resolver analysis result</param>
        /// <param name="sastResult">The sast analysis result.</param>
        /// <param name="projectId">The project id.</param>
        /// <param name="version">The application version being analyzed</param>
        /// <returns></returns>
        Task<Guid> StartScanAsync(SourceResolverResult sourceResolverResult, string sastResult, Guid projectId, string version);
    }
}
