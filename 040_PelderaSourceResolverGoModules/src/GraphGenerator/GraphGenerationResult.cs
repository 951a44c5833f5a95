/*
 * Outcome of one graph run: go output, exit code, error text, and whether the fallback route
 * produced it.
 */
namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public sealed class GraphGenerationResult
{
    public int ExitCode { get; init; }
    public string? Output { get; init; }
    public bool IsFallback { get; init; }
    public string? ErrorMessage { get; init; }
}
