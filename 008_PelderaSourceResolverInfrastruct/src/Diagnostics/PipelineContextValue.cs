/*
 * Mutable box around a single value, with an explicit cast that returns the wrapped Value.
 */
namespace Peldera.SourceResolver.Infrastructure.Diagnostics;

public sealed class PipelineContextValue<T>
{
    public PipelineContextValue(T value)
    {
        Value = value;
    }

    public T Value { get; set; }

    public static explicit operator T(PipelineContextValue<T> @this)
    {
        return @this.Value;
    }
}
