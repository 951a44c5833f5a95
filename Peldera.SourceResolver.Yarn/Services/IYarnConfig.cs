/*
 * Contract for cleaning Yarn configuration files and building proxy settings from them.
 */
namespace Peldera.SourceResolver.Yarn.Services;

public interface IYarnConfig
{
    Task CleanYarnConfig(IEnumerable<string> configFiles);

    Task BuildProxies(IEnumerable<string> configFiles);
}
