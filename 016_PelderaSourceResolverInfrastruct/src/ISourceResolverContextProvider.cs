using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.UserContextConfiguration;

namespace Peldera.SourceResolver.Infrastructure;

/// <summary>
/// Builds the user and project contexts at startup from the scan arguments.
/// </summary>
public interface ISourceResolverContextProvider
{

    /// <summary>
    /// Creates the user execution context, e.g. environment properties (OS, Network, etc.), user identity.
    /// </summary>
    /// <param name="scanArguments">Arguments for the execution e.g. fingerprint of the pre-build project tree.</param>
    /// <exception cref="InitializationErrorException">Thrown in case that some aspect of the context initialization process on start up fails.</exception>
    IUserContext GetUserContext(ScanArguments scanArguments);
    
    /// <summary>
    /// Creates the project context, e.g. dependency files to analyze, output file path, package manager version, etc.
    /// </summary>
    /// <param name="projectRootPath">The root project path</param>
    /// <param name="scanArguments">Arguments for the execution e.g. fingerprint of the pre-build project tree.</param>
    /// <exception cref="InitializationErrorException">Thrown in case that some aspect of the context initialization process on start up fails.</exception>
    Task<IProjectContext> CreateProjectContext(string projectRootPath, ScanArguments scanArguments);
}
