using ScaResolver.Configuration;

namespace ScaResolver.Verbs;

/// <summary>
/// A command line verb named after its execution mode ("online", "offline", "upload", "version").
/// </summary>
public sealed class VerbAttribute(ExecutionMode mode, bool isDefault = false)
    : CommandLine.VerbAttribute(mode.ToString().ToLowerInvariant(), isDefault);
