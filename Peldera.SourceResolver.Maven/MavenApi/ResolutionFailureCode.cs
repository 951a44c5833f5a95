namespace Peldera.SourceResolver.Maven.MavenApi
{
    /// <summary>
    /// Represents error codes for Maven dependency resolution failures.
    /// </summary>
    internal enum ResolutionFailureCode
    {
        TransferCorrupted,
        TransferFailed,
        ArtifactDescriptionInvalid,
        ArtifactDescriptionMissing,
        RepositoryNotAccessible,
        UnknownError = 100
    }
}
