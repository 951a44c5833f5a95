/*
 * Carries Yarn-specific inputs: the workspace files and the paths of the two Yarn config files.
 * Null arguments become an empty set or empty strings, which YarnDependencyResolver treats as
 * using the default config file next to the manifest.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Yarn.Services;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnResolveOptions : ResolveOptions
{
    public IReadOnlySet<WorkspaceFile> Workspaces { get; }
    public string YarnRc { get; }
    public string YarnRcYml { get; }

    public YarnResolveOptions(IReadOnlySet<WorkspaceFile>? workspaces = null, string? yarnRc = null, string? yarnRcYml = null): base(DependencyType.Yarn, "YarnDependencyResolver", false)
    {
        Workspaces = workspaces ?? new HashSet<WorkspaceFile>();

        YarnRc = yarnRc ?? string.Empty;
        YarnRcYml = yarnRcYml ?? string.Empty;
    }
}
