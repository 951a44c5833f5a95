/*
 * Reads one variable from the current process environment, returning null when it is not set.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Infrastructure.OperatingSystem;

[ExcludeFromCodeCoverage]
public sealed class EnvironmentVariableProvider : IEnvironmentVariableProvider
{
    public string? GetEnvironmentVariable(string environmentVariable)
    {
        return Environment.GetEnvironmentVariable(environmentVariable);
    }
}
