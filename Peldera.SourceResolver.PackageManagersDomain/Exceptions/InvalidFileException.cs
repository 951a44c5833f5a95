/*
 * Exception that reports DependencyResolverStatus.InvalidFile instead of the base FailedToResolve,
 * so callers can tell a rejected file from a general resolution failure.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public sealed class InvalidFileException : PackageManagerException
{
    public override DependencyResolverStatus Status { get; } = DependencyResolverStatus.InvalidFile;

    /// <summary>
    /// Use this when no command was run; command, error and output become null.
    /// </summary>
    public InvalidFileException(string message, ResolvingModuleType resolvingModuleType)
        : base(message, resolvingModuleType, null, null, null)
    {
    }

    public InvalidFileException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output)
        : base(message, resolvingModuleType, command, error, output)
    {
    }
}
