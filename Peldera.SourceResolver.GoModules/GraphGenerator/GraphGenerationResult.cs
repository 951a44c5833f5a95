/*
 * Outcome of one graph run: its text, exit code, error and fallback flag.
 */
namespace Peldera.SourceResolver.GoModules.GraphGenerator;

public sealed class GraphGenerationResult
{
    public int ExitCode { get; init; }
    public string Output { get; init; }
    public bool IsFallback { get; init; }
    public string ErrorMessage { get; init; }
}
