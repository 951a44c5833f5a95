using CommandLine;
using Peldera.Logging.Abstractions.Interfaces;
using ScaResolver.Configuration;
using ScaResolver.Versioning;

namespace ScaResolver.Verbs;

/// <summary>
/// Displays version information and exits
/// </summary>
[Verb(ExecutionMode.Version, HelpText = "Display version information.", Hidden = true)]
public sealed class VersionConfigurationFlags
{
}
