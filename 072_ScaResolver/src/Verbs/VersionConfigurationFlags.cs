/*
 * Declares a hidden "version" verb that takes no options.
 */
using CommandLine;

namespace ScaResolver.Verbs;

[Verb("version", HelpText = "Display version information.", Hidden = true)]
public sealed class VersionConfigurationFlags
{
}
