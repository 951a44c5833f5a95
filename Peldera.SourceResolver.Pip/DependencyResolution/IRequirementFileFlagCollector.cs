namespace Peldera.SourceResolver.Pip.DependencyResolution;

/// <summary>
/// Collects the pip options that a requirements file sets on its own lines, to pass them on to each single install.
/// </summary>
internal interface IRequirementFileFlagCollector
{
    void UpdateIndexOptions(string line);

    void UpdateInstallOptions(string directoryName, string line);

    void UpdateGeneralOptions(string line);

    string GetOptions();
}
