/*
 * Turns what the lock file parser collected into a tree of dependencies on the resolution service.
 * Each top-level dependency that has a matching spec becomes a root. Its spec's listed
 * dependencies are then walked recursively, and each child is linked to the node that listed it.
 * The parser must already have processed a file, because only its Specs and Dependencies are read
 * here.
 */
using System;
using System.Linq;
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

    public void FillDependencies(IRubyGemsLockFileParser parser, IDependencyResolutionService resolutionService,
        bool isDevelopment)
    {
        // With no specs at all, the service only gets a message and a started status, and no
        // dependency is added.
        if (!parser.Specs.Any())
        {
            resolutionService.SetMessage("No Dependencies Found");
            resolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ProccessingStarted);
            return;
        }

        resolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ProccessingStarted);
        foreach (var kvp in parser.Dependencies)
        {
            var dependency = kvp.Value;
            var specification = GetDependencyForName(parser, dependency.Name);
            // A top-level dependency with no spec of the same name is skipped silently.
            if (specification != null) // check if package have specifications in lock file
                HandleDependencies(parser, specification, resolutionService, null, isDevelopment: isDevelopment,
                    isTestDependency: isDevelopment);
        }
    }

    /// <summary>
    /// Matches names exactly and case-sensitively, and returns the first spec with that name.
    /// </summary>
    private GemDependency? GetDependencyForName(IRubyGemsLockFileParser parser, string dependencyName)
    {
        return parser.Specs.FirstOrDefault(spec => (spec.Name == dependencyName));
    }

    private void HandleDependencies(IRubyGemsLockFileParser parser, GemDependency specification,
        IDependencyResolutionService service,
        ResolvedDependencyV2? parent, bool isDevelopment, bool isTestDependency)
    {
        // A node is a root only when it has no parent. The development flag is passed as both the
        // development and the test flag. A new Guid is made per visit, so a gem reached through
        // two parents becomes two separate nodes.
        var dependency = new ResolvedDependencyV2(
            Guid.NewGuid(),
            specification.Name,
            specification.Version?.Version ?? string.Empty,
            parent == null, isDevelopment, ResolvingModuleType.RubyGems,
            false, isTestDependency);
        
        service.AddDependency(dependency);
        if (parent != null)
        {
            service.AddChildDependency(parent, dependency);
        }

        // The spec is looked up again by name, so its dependency list comes from the first spec
        // with that name.
        var dependencies = GetDependencyForName(parser,specification.Name)?.Dependencies;
        if (dependencies == null) return;

        foreach (var dependencySpec in dependencies)
        {
            // Null entries and bundler, in any letter case, are not added to the tree.
            if (dependencySpec != null && !dependencySpec.Name.Equals("bundler", StringComparison.InvariantCultureIgnoreCase))
            {
                try
                {
                    var innerSpecification = GetDependencyForName(parser, dependencySpec!.Name);
                    // If no spec matches the child's name, innerSpecification is null and reading
                    // its Name throws. The catch logs this at info level and moves on to the next
                    // sibling, so only that branch is lost.
                    HandleDependencies(parser, innerSpecification!, service, dependency, isDevelopment,  isTestDependency);
                }
                catch (Exception ex)
                {
                    _logger.Info($"Failed to load dependency {dependencySpec.Name}", ex);
                }
            }
        }
    }
}
