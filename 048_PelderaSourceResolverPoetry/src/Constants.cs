/*
 * File names of a Poetry project's manifest and lock file.
 */
namespace Peldera.SourceResolver.Poetry;

public static class Constants
{
    public const string ManifestFileName = "pyproject.toml";
    public const string LockFileName = "poetry.lock";
}
