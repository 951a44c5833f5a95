/*
 * Options for one Gradle resolution. The base class is fixed to the Gradle dependency type, the
 * GradleDependencyResolver name and false for its third argument. The constructor records wrapper
 * use, the main build file, the modules and the execution environment. MainGradle cannot change
 * after construction, and ExecutionEnvironment can only be set in an initializer.
 */
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle;

public sealed class GradleResolveOptions : ResolveOptions
{
	public bool UseGradleWrapper { get; set; }

	public string MainGradle { get;  }

	public List<GradleModule> Modules { get; set; }

	public List<GradleModule> NotIncludedModules { get; set; }
	
	public ExecutionEnvironment ExecutionEnvironment { get; init; }

	public GradleResolveOptions(
		bool useGradleWrapper,
		string mainGradle,
		IEnumerable<GradleModule>? modules,
		IEnumerable<GradleModule>? notIncludedModules,
		ExecutionEnvironment executionEnvironment) : base(DependencyType.Gradle, nameof(GradleDependencyResolver), false)
	{
		UseGradleWrapper = useGradleWrapper;
		MainGradle       = mainGradle;
		// Null module sequences become empty lists, and non-null ones are copied into new lists,
		// so callers can change these lists without touching the sequences passed in.
		Modules          = modules?.ToList() ?? new List<GradleModule>();
		NotIncludedModules = notIncludedModules?.ToList() ?? new List<GradleModule>();
		ExecutionEnvironment = executionEnvironment;
	}
}
