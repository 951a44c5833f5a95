/*
 * Models one importer entry of a pnpm lockfile and reads its dependency values with a YAML type
 * converter. ImporterInfoConverter accepts either a bare scalar, taken as the version, or a
 * mapping whose `version` and `specifier` keys are matched case-insensitively, while any other key
 * and its nested events are skipped. Writing YAML is not supported.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Peldera.SourceResolver.Pnpm.Models;
public class Importer {
	[YamlMember(Alias = "dependencies")]
	public Dictionary<string, ImporterInfo> Dependencies { get; init; } = new();

	[YamlMember(Alias = "devDependencies")]
	public Dictionary<string, ImporterInfo> DevDependencies { get; init; } = new();

	[YamlMember(Alias="specifiers")]
	public Dictionary<string, string> Specifiers { get; init; } = new();
}

public class ImporterInfo {
	[YamlMember(Alias="version")]
	public string Version { get; init; }

	[YamlMember(Alias="specifier")]
	public string Specifier {get; init;}
}


public sealed class ImporterInfoConverter : IYamlTypeConverter
{
	public bool Accepts(Type type) => type == typeof(ImporterInfo);

	public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
	{
		// A scalar form such as `1.2.3` yields only a version, leaving Specifier null.
		if (parser.TryConsume<Scalar>(out var scalar))
		{
			return new ImporterInfo { Version = scalar.Value };
		}

		parser.Consume<MappingStart>();
		string? version = null;
		string? specifier = null;

		// Each pass consumes one key and then its value, so keys and values stay aligned until the
		// mapping's end event is consumed.
		while (!parser.TryConsume<MappingEnd>(out _))
		{
			var key = parser.Consume<Scalar>().Value;

			if (key.Equals("version", StringComparison.OrdinalIgnoreCase))
			{
				version = parser.Consume<Scalar>().Value;
			}
			else if (key.Equals("specifier", StringComparison.OrdinalIgnoreCase))
			{
				specifier = parser.Consume<Scalar>().Value;
			}
			else
			{
				// Skip anything else safely
				parser.SkipThisAndNestedEvents();
			}
		}

		return new ImporterInfo
		{
			Version = version,
			Specifier = specifier
		};
	}

	public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer)
	{
		throw new NotSupportedException("ImporterInfoConverter is read-only.");
	}
}
