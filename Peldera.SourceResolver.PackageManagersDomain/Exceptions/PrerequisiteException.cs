/*
 * Prerequisite failure whose status defaults to PrerequisiteFailed but can be replaced at
 * construction.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Exceptions;

public sealed class PrerequisiteException : PackageManagerException
{
    /// <summary>
    /// A get-only auto-property, so it can be assigned only in a constructor, as the three-argument
    /// constructor does.
    /// </summary>
    public override DependencyResolverStatus Status { get; } = DependencyResolverStatus.PrerequisiteFailed;

    public PrerequisiteException(string message, ResolvingModuleType resolvingModuleType, string command, string error, string output)
        : base(message, resolvingModuleType, command, error, output)
    {
    }

    public PrerequisiteException(string message, ResolvingModuleType moduleType) : base(message) => ResolvingModuleType = moduleType;
    /// <summary>
    /// Lets the caller report another status, for example PrivateArtifactoryInaccessible, while
    /// still throwing this type.
    /// </summary>
    public PrerequisiteException(string message, ResolvingModuleType moduleType, DependencyResolverStatus statusOverride) : base(message)
    {
        ResolvingModuleType = moduleType;
        Status = statusOverride;
    }
}
