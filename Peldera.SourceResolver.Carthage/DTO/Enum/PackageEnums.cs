namespace Peldera.SourceResolver.Carthage.DTO.Enum;

/// <summary>Where a Cartfile was read from.</summary>
public enum ManifestOrigin
{
    FileSystem
}

/// <summary>Whether a package comes from a Cartfile (public) or a Cartfile.private (development only).</summary>
public enum PackageOrigin
{
    Public,
    Private
}

/// <summary>The origin keyword of a Cartfile line: github, git or binary.</summary>
public enum PackageRepositoryType
{
    Github,
    Git,
    Binary,
    Unknown
}

/// <summary>The version requirement of a Cartfile line: none, "&gt;=", "~&gt;", "==", or a quoted git reference.</summary>
public enum PackageVersionConstraint
{
    Any,
    AtLeast,
    Compatible,
    Exactly,
    GitReference
}
