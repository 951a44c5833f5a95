/*
 * Walks a parsed lock file's top-level dependencies, finds each one among the parser's specs, and
 * records it and its transitive specs in the resolution service as a tree. Each root gets a new
 * node. Below the root, a child the service already holds is only linked to its parent and is not
 * expanded again, which keeps repeated subtrees and cycles from being walked twice.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser;

public sealed class RubyGemsLockFileConverter : IRubyGemsLockFileConverter
{
    private readonly IExtendedLogger _logger;

    public RubyGemsLockFileConverter(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public void FillDependencies(IRubyGemsLockFileParser parser,
        IDependencyResolutionService resolutionService, bool isDevelopment)
    {
        // With no specs, resolution ends early with a message. The status is None on both
        // branches.
        if (!parser.Specs.Any())
        {
            resolutionService.SetMessage("No Dependencies Found");
            resolutionService.SetDependencyResolverStatus(DependencyResolverStatus.None);
            return;
        }

        resolutionService.SetDependencyResolverStatus(DependencyResolverStatus.None);

        // A dependency whose name matches no spec is skipped without any log entry.
        foreach (var depends in parser.Dependencies)
        {
            var value = depends.Value;

            var gemDependency = GetDependencyForName(parser, value.Name);

            if (gemDependency != null)
            {
                // isDevelopment fills both the development flag and the test flag of every node in
                // this subtree.
                HandleDependencies(parser, gemDependency, resolutionService, null, isDevelopment, isDevelopment);
            }
        }
    }

    /// <summary>
    /// Uses an exact, case-sensitive name match and returns the first spec found, or null.
    /// </summary>
    private GemDependency GetDependencyForName(IRubyGemsLockFileParser parser, string dependencyName)
    {
        return parser.Specs.FirstOrDefault(spec => spec.Name == dependencyName);
    }

    private void HandleDependencies(IRubyGemsLockFileParser parser,
        GemDependency specification, IDependencyResolutionService service,
        ResolvedDependencyV2 parent, bool isDevelopment, bool isTestDependency)
    {
        // A node is a root only when it has no parent. A spec without a version gets an empty
        // version string.
        var dependency = new ResolvedDependencyV2(
            Guid.NewGuid(),
            specification.Name,
            specification.Version?.Version ?? string.Empty,
            parent == null,
            isDevelopment,
            ResolvingModuleType.RubyGem,
            false,
            isTestDependency);

        // The duplicate check applies only below the root. An existing equivalent is linked to the
        // new parent, but its children are not walked again.
        if (parent != null && service.ContainEquivalentOfDependency(dependency))
        {
            service.AddChildDependency(parent, dependency);
            return;
        }

        service.AddDependency(dependency);

        if (parent != null)
        {
            service.AddChildDependency(parent, dependency);
        }

        // Children come from a fresh lookup by name. A null list means the spec is a leaf.
        var gemspecs = GetDependencyForName(parser, specification.Name)?.Dependencies;

        if (gemspecs == null)
        {
            return;
        }

        foreach (var gemspec in gemspecs)
        {
            // Null entries and bundler itself, in any letter case, are left out of the tree.
            if (gemspec != null && !gemspec.Name.Equals("bundler", StringComparison.InvariantCultureIgnoreCase))
            {
                // A failure in one child's subtree, such as a child name with no matching spec, is
                // logged at info level, and the remaining siblings are still processed.
                try
                {
                    var childSpec = GetDependencyForName(parser, gemspec.Name);
                    HandleDependencies(parser, childSpec, service, dependency, isDevelopment, isTestDependency);
                }
                catch (Exception ex)
                {
                    _logger.Info("Failed to load dependency " + gemspec.Name, ex);
                }
            }
        }
    }
}
