using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

/// <summary>
/// Writes an enum value under the first name its type declares for it (ResolvingModuleType and
/// DependencyResolverStatus declare later names as aliases of the same values); reads any of its names.
/// </summary>
public sealed class DeclaredEnumNameConverter : StringEnumConverter
{
    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        var name = value?.GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
            .OrderBy(field => field.MetadataToken)
            .FirstOrDefault(field => field.GetValue(null)!.Equals(value))?.Name;
        if (name is null)
        {
            base.WriteJson(writer, value, serializer);
            return;
        }

        writer.WriteValue(name);
    }
}
