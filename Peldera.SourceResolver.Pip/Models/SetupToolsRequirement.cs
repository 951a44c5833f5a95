/*
 * Gives a requirement value equality on its package name and optional flag. Names compare
 * case-insensitively with the invariant culture, so "Foo" and "foo" with the same flag are equal.
 * The hash uses the same comparer, so equal instances also hash equal, which keeps them consistent
 * in sets and dictionary keys.
 */
using System;

namespace Peldera.SourceResolver.Pip.Models;

internal sealed class SetupToolsRequirement(string packageName, bool isOptional)
{
    private string PackageName { get; } = packageName;
    private bool IsOptional { get; } = isOptional;

    public override bool Equals(object? obj)
    {
        if (ReferenceEquals(this, obj))
            return true;

        return obj is SetupToolsRequirement other && Equals(other);
    }

    public override int GetHashCode()
        => HashCode.Combine(StringComparer.InvariantCultureIgnoreCase.GetHashCode(PackageName), IsOptional);

    private bool Equals(SetupToolsRequirement? other)
    {
        if (other is null)
            return false;

        return ReferenceEquals(this, other)
            || IsOptional == other.IsOptional
            && PackageName.Equals(other.PackageName, StringComparison.InvariantCultureIgnoreCase);
    }
}
