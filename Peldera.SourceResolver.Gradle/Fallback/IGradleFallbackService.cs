/*
 * Contract for generating fallback project or Maven setups from Gradle modules, and for checking
 * whether a working directory holds an Android project.
 */
using Peldera.SourceResolver.Gradle.Models;

namespace Peldera.SourceResolver.Gradle.Fallback;

public interface IGradleFallbackService
{
	Task GenerateFallbackProject(string projectDirectory, string workingDirectory, 
		IEnumerable<GradleModule> modules);

	Task GenerateFallbackMaven(string projectDirectory, string workingDirectory, 
		IEnumerable<GradleModule> modules);
    
    Task<bool> IsAndroidProject(string workingDirectory);
}
