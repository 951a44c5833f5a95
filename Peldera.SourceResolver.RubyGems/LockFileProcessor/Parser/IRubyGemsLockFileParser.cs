/*
 * Contract for parsing lock-file text passed with its path, exposing gem specs as a list and
 * dependencies keyed by string.
 */
using Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser.DTO;
using System.Collections.Generic;

namespace Peldera.SourceResolver.RubyGems.LockFileProcessor.Parser;

public interface IRubyGemsLockFileParser
{
    void ProcessFile(string lockfileContents, string lockFilePath);
    IList<GemDependency> Specs { get; }
    IDictionary<string, GemDependency> Dependencies { get; }
}
