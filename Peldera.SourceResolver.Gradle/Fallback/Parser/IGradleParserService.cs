/*
 * Turns build-file text into a GradleNode tree under one root.
 */
using Peldera.SourceResolver.Gradle.Fallback.Models;

namespace Peldera.SourceResolver.Gradle.Fallback.Parser;

public interface IGradleParserService
{
	GradleNode Parse(string fileContent);
}
