namespace Peldera.SourceResolver.Pip.DependencyResolution;

/// <summary>
/// Names under which the registrar keys the <see cref="IPipResolutionService"/> implementations.
/// </summary>
internal enum PipResolutionServices
{
    RequirementsResolution,
    SetupToolsResolution
}
