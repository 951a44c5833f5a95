namespace Peldera.SourceResolver.Infrastructure.NetRc;

/// <summary>Constants related to the .netrc credentials file.</summary>
public static class Constants
{
    public const string UnixCredentialsName = ".netrc";
    public const string WindowsCredentialsName = "_netrc";
}
