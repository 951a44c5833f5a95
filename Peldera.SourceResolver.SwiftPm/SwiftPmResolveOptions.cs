/*
 * Per-manifest SwiftPm options: the manifest path, the sibling lock-file path, an ignore flag and
 * whether to run the resolution command. All of them are fixed at construction.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.SwiftPm;

public sealed class SwiftPmResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    public string LockFile { get; }
    public bool ShouldBeIgnored { get; }
    public bool ShouldExecuteCommand { get; }


    public SwiftPmResolveOptions(string manifestFile, string lockFile = null, bool shouldBeIgnored = false,
        bool shouldExecuteCommand = true) : base(DependencyType.SwiftPm, "SwiftDependencyResolver", false)
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        ShouldBeIgnored = shouldBeIgnored;
        ShouldExecuteCommand = shouldExecuteCommand;
    }
}
