/*
 * Immutable pair of a version string and its build date.
 */
using System;

namespace ScaResolver.Versioning;

public readonly record struct ScaResolverVersionInfo(string Version, DateTime BuildDate);
