/*
 * Fallback environment with empty resource overrides, so the base getters return 200Mi, 3Gi and
 * 200m; its constructor forwards env, key and value unchanged.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

[ExcludeFromCodeCoverage]
internal sealed class DefaultConfiguration : ExecutionEnvironment
{
    internal DefaultConfiguration(string env, string key, string? value = null)
        : base(env, key, value)
    {
    }

    protected override string MemoryRequest => "";
    protected override string MemoryLimit => "";
    protected override string CpuRequest => "";
}
