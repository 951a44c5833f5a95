/*
 * Lets a parser declare through ShouldParse which lockfile versions it handles; Parse writes the
 * lockfile's dependencies into the resolution service.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pnpm.Models;

namespace Peldera.SourceResolver.Pnpm.Parsers;

public interface IParsingStrategy
{
	bool ShouldParse(float lockFileVersion);
	void Parse(IDependencyResolutionService dependencyResolutionService, PnpmLockFile lockFile, float lockFileVersion);	
}
