/*
 * Describes one resolved dependency as a mutable data object: name, version, node id, flags for
 * how it is used, extra artifact data, child nodes and the package manager file it came from. Two
 * constructors fill it, taking their arguments in different orders. Nested types hold the extra
 * artifact data and light references to child nodes.
 */
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.ScanResults;

public sealed class DependencyDto
{
	/// <summary>
	/// Sets every property from the argument of the same name; its argument order differs from the
	/// other constructor, so positional calls must follow this list.
	/// </summary>
	public DependencyDto(
		string                 name,
		string                 version,
		string                 nodeId,
		bool                   isDevelopment,
		bool                   isDirect,
		bool                   isPluginDependency,
		bool                   isTestDependency,
		bool                   potentialPrivate,
		bool                   isNpmVerified,
		string                 resolvingModuleType,
		AdditionalDataDto      additionalData,
		List<NodeDto>          children,
		string                 packageManagerFile)
	{
		Name               = name;
		Version            = version;
		NodeId             = nodeId;
		IsDevelopment      = isDevelopment;
		IsDirect           = isDirect;
		IsPluginDependency = isPluginDependency;
		IsTestDependency   = isTestDependency;
		PotentialPrivate   = potentialPrivate;
		IsNpmVerified      = isNpmVerified;
		ResolvingModuleType = resolvingModuleType;
		AdditionalData      = additionalData;
		Children            = children;
		PackageManagerFile     = packageManagerFile;
	}

	/// <summary>
	/// Leaves PotentialPrivate and IsNpmVerified unset, so both read false unless assigned
	/// afterwards.
	/// </summary>
	public DependencyDto(
		bool              isDevelopment,
		bool              isDirect,
		string            nodeId,
		string            name,
		string            version,
		string            resolvingModuleType,
		List<NodeDto>     children,
		bool              isPluginDependency,
		bool              isTestDependency,
		AdditionalDataDto additionalData,
		string            packageManagerFile)
	{
		IsDevelopment       = isDevelopment;
		IsDirect            = isDirect;
		NodeId              = nodeId;
		Name                = name;
		Version             = version;
		ResolvingModuleType = resolvingModuleType;
		Children            = children;
		IsPluginDependency  = isPluginDependency;
		IsTestDependency    = isTestDependency;
		AdditionalData      = additionalData;
		PackageManagerFile     = packageManagerFile;
	}

	public string Name { get; set; }

	public string Version { get; set; }

	public string NodeId { get; set; }

	public bool IsDirect { get; set; }

	public bool IsDevelopment { get; set; }

	public string ResolvingModuleType { get; set; }

	/// <summary>
	/// Children hold only an id, name and version, not nested DependencyDto objects.
	/// </summary>
	public List<NodeDto> Children { get; set; }

	public bool IsPluginDependency { get; set; }

	public bool IsTestDependency { get; set; }

	public bool PotentialPrivate { get; set; }

	public bool IsNpmVerified { get; set; }

	public AdditionalDataDto AdditionalData { get; set; }

	public string PackageManagerFile { get; set; }

	/// <summary>
	/// Shows name, version and node id only, for example "Name: foo, Version: 1.0, NodeId: n1".
	/// </summary>
	public override string ToString()
	{
		return
			$"{nameof(Name)}: {Name}, {nameof(Version)}: {Version}, {nameof(NodeId)}: {NodeId}";
	}

	public sealed class AdditionalDataDto
	{
		public string ArtifactId { get; set; }

		public string GroupId { get; set; }

		public string ResolvedUrl { get; set; }		
	}

	public sealed class NodeDto
	{
		/// <summary>
		/// A Guid here, while the enclosing dependency's NodeId is a string.
		/// </summary>
		public Guid   NodeId  { get; set; }
		public string Name    { get; set; }
		public string Version { get; set; }
	}
}
