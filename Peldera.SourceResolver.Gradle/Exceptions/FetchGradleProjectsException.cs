/*
 * Exception with a fixed message saying that Gradle projects could not be fetched.
 */
namespace Peldera.SourceResolver.Gradle.Exceptions;

public sealed class FetchGradleProjectsException : Exception
{
	public FetchGradleProjectsException(): base("Failed to fetch gradle projects")
	{}
}
