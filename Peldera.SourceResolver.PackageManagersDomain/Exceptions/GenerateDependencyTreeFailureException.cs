/*
 * Exception for failures while generating a dependency tree; it reports the inherited
 * FailedToResolve status.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public sealed class GenerateDependencyTreeFailureException : PackageManagerException
{
    public GenerateDependencyTreeFailureException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output) 
        : base(message, resolvingModuleType, command, error, output)
    {
    }
    
    /// <summary>
    /// Chains to the full constructor with null command, error and output, so the logged context
    /// shows only the module type.
    /// </summary>
    public GenerateDependencyTreeFailureException(string message, ResolvingModuleType resolvingModuleType) 
        : this(message, resolvingModuleType, null, null, null)
        => ResolvingModuleType = resolvingModuleType;
}
