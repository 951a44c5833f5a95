/*
 * Fixes the base resolve options to the Cpan dependency type and the resolver's name, with the
 * third flag false.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Cpan.Model;

public sealed class CpanResolveOptions : ResolveOptions
{
    public CpanResolveOptions()
        : base(DependencyType.Cpan, "CpanDependencyResolver", false)
    {
    }
}
