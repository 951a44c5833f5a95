/*
 * A value object for a setuptools requirement whose equality ignores the case of the package name
 * but requires the same optional flag. GetHashCode lowercases the name to match, so "Flask" and
 * "flask" with the same flag collapse to one entry in a set or dictionary.
 */
using System;

namespace Peldera.SourceResolver.Pip.Models;

internal sealed class SetupToolsRequirement
{
    private string PackageName { get; }
    private bool IsOptional { get; }

    public SetupToolsRequirement(string packageName, bool isOptional)
    {
        PackageName = packageName;
        IsOptional = isOptional;
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(this, obj)) return true;
        return obj is SetupToolsRequirement other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(PackageName.ToLower(), IsOptional);
    }

    private bool Equals(SetupToolsRequirement other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return IsOptional == other.IsOptional
               && PackageName.Equals(other.PackageName, StringComparison.InvariantCultureIgnoreCase);
    }
}
