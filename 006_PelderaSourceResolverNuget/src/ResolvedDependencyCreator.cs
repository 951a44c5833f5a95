/*
 * Builds a NuGet-typed ResolvedDependencyV2 from the caller's node id, name, version, directness
 * and target frameworks, using fixed false or null values for the remaining constructor arguments.
 */
using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Nuget
{
	public static class ResolvedDependencyCreator
	{
		public static ResolvedDependencyV2 CreateNuget(Guid nodeId, string name, string version, bool isDirect, IEnumerable<string> targetFrameworks)
		{
			return new(nodeId, name, version, isDirect, false, PackageManagersDomain.ResolvingModuleType.NuGet, false, false, null, null, targetFrameworks, false);
		}
	}
}
