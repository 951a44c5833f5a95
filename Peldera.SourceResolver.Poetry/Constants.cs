/*
 * Shared literals for the Poetry resolver: the manifest and lock file names, the status-line
 * prefixes stripped from command output, and the Python versions used as defaults depending on a
 * feature flag.
 */
namespace Peldera.SourceResolver.Poetry;

public static class Constants
{
    public const string ManifestFileName   = "pyproject.toml";
    public const string LockFileName       = "poetry.lock";
    public const string PoetryVirtualEnvCreationMessage = "Creating virtualenv ";
    public const string PythonUsing                    = "Using python";
    public const string DefaultLanguageVersionFeatureFlagOn  = "3.13";
    public const string DefaultLanguageVersionFeatureFlagOff = "3.11";
}
