/*
 * Empty marker type; the registrar module uses it to find this assembly and scan it for types.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.RubyGems
{
    [ExcludeFromCodeCoverage]
    public sealed class AssemblyAnchor
    {
    }
}
