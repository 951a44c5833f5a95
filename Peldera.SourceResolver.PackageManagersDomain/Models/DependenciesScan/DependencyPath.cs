/*
 * Node of a dependency path tree whose JSON form is a plain object keyed by child GUID strings,
 * such as {"<guid>":{}} for one leaf child. The converter reads and writes this shape recursively,
 * and each nested value passes back through the same converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

/// <summary>
/// Tree representation of the path to get the dependencies in different packagemanagers
/// </summary>
[JsonConverter(typeof(DependencyPathObjectConverter))]
public sealed class DependencyPath {
    /// <summary>
    /// Subdependencies in the dependency tree
    /// </summary>
    public Dictionary<Guid, DependencyPath> Children { get; set; }

    [JsonConstructor]
    public DependencyPath() {
        Children = new Dictionary<Guid, DependencyPath>();
    }
}

public sealed class DependencyPathObjectConverter : CustomCreationConverter<DependencyPath> {
    public override DependencyPath Create(Type objectType) {
        return new DependencyPath();
    }
    
    public override object ReadJson(JsonReader reader,
        Type objectType, object existingValue, JsonSerializer serializer) {
        var jObject = JObject.Load(reader);
        var dependencyPath = Create(objectType);
        foreach (var property in jObject.Properties().ToList()) {
            // Every property name is parsed as a GUID, so a non-GUID key throws FormatException.
            dependencyPath.Children.Add(Guid.Parse(property.Name), property.Value.ToObject<DependencyPath>());
        }

        return dependencyPath;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
        writer.WriteStartObject();
        // Every public property other than Children is written under its own name; since Children
        // is the only property here, only child keys are written.
        var properties = value.GetType().GetProperties();
        foreach (var property in properties) {
            if (property.Name == (nameof(DependencyPath.Children))) {
                continue;
            }

            writer.WritePropertyName(property.Name);
            var propertyValue = property.GetValue(value);
            serializer.Serialize(writer, propertyValue);

        }
        
        // Child keys use Guid.ToString(), which Guid.Parse accepts on read, so the tree survives a
        // round trip.
        var dependencyPathValue = (DependencyPath) value;
        foreach (var (key, dependencyPath) in dependencyPathValue.Children) {
            writer.WritePropertyName(key.ToString());
            serializer.Serialize(writer, dependencyPath);
        }
        
        writer.WriteEndObject();
    }

    public override bool CanWrite => true;
}
