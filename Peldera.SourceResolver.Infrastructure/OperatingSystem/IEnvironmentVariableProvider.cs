/*
 * Returns an environment variable's value by name, behind an injectable interface.
 */
namespace Peldera.SourceResolver.Infrastructure.OperatingSystem;

public interface IEnvironmentVariableProvider
{
    string GetEnvironmentVariable(string environmentVariable);
}
