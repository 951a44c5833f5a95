/*
 * Immutable pair of the tool's version text and build date.
 */
namespace ScaResolver.Versioning;

public readonly record struct ScaResolverVersionInfo(string Version, DateTime BuildDate){}
