/*
 * Failure raised when a private artifactory cannot be reached; it always reports
 * PrivateArtifactoryInaccessible.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public sealed class PrivateArtifactoryInaccessibleException : PackageManagerException
{
    /// <summary>
    /// Uses a fixed message and leaves the module type and command details at their defaults.
    /// </summary>
    public PrivateArtifactoryInaccessibleException() : base("Private artifactory inaccessible")
    {
    }
    
    public override DependencyResolverStatus Status => DependencyResolverStatus.PrivateArtifactoryInaccessible;

    public PrivateArtifactoryInaccessibleException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output)
        : base(message, resolvingModuleType, command, error, output)
    {
    }
}
