/*
 * Declares an empty sealed type in the RubyGems resolver namespace.
 */
namespace Peldera.SourceResolver.RubyGems;

public sealed class AssemblyAnchor { }
